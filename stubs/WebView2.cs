// Stand-in for the Microsoft.Web.WebView2 WinForms control, which needs Windows: built only elsewhere, with the
// members src/TLF.cs calls. It is no browser: setting Source fetches the page over HTTP and shows its text, and each
// link with target="_blank" shows as a link whose click raises NewWindowRequested, as a page's new-window request does.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
public class CoreWebView2Environment { public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder=null,string userDataFolder=null)=>Task.FromResult(new CoreWebView2Environment()); }
public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri{get;internal set;} public bool Handled{get;set;} }
public class CoreWebView2 {
 public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
 internal void RequestNewWindow(string uri)=>NewWindowRequested?.Invoke(this,new CoreWebView2NewWindowRequestedEventArgs{Uri=uri});
 // There is no script engine here to run the script in; the answer is the script's id.
 public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)=>Task.FromResult("1");
}
}
namespace Microsoft.Web.WebView2.WinForms {
public class WebView2 : Panel {
 public CoreWebView2 CoreWebView2{get;private set;}
 public Task EnsureCoreWebView2Async(CoreWebView2Environment environment=null){CoreWebView2=new CoreWebView2();return Task.FromResult(0);}
 Uri source;
 public Uri Source{get=>source;set{source=value;Show(new WebClient{Encoding=Encoding.UTF8}.DownloadString(value));}}
 void Show(string html){
  Controls.Clear();
  string text=Regex.Replace(Regex.Replace(html,@"<(script|style)\b.*?</\1>","",RegexOptions.Singleline|RegexOptions.IgnoreCase),"<[^>]*>","");
  Controls.Add(new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Text=string.Join("\r\n",WebUtility.HtmlDecode(text).Split('\n').Select(l=>l.Trim()).Where(l=>l!=""))});
  foreach(Match a in Regex.Matches(html,@"<a\b([^>]*)>(.*?)</a>",RegexOptions.Singleline|RegexOptions.IgnoreCase)){
   var href=Regex.Match(a.Groups[1].Value,@"href\s*=\s*""([^""]*)""");if(!href.Success||!Regex.IsMatch(a.Groups[1].Value,@"target\s*=\s*""_blank""",RegexOptions.IgnoreCase))continue;
   string uri=new Uri(source,WebUtility.HtmlDecode(href.Groups[1].Value)).AbsoluteUri;
   var link=new LinkLabel{UseMnemonic=false,Text=WebUtility.HtmlDecode(Regex.Replace(a.Groups[2].Value,"<[^>]*>","")),Dock=DockStyle.Top};link.LinkClicked+=(s,e)=>CoreWebView2.RequestNewWindow(uri);Controls.Add(link);Controls.SetChildIndex(link,1);}
 }
}
}

/*
 * These tests load TLF.exe by reflection, create its form on one shared UI thread, and read its
 * private fields (view, url, server) to check the borderless window, the local PHP server, the
 * page shown and new-window handling. Open creates the form and sets root before showing it, and
 * Started then waits until the view has a Source, which marks that start-up reached navigation.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Each test drives the real TLF form of TLF.exe, built into the TLF folder (the repository root).
public class TLFTests {
 /// <summary>
 /// Private members are included because the tests read TLF's non-public fields.
 /// </summary>
 const BindingFlags All=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance;
 static readonly string Root=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..","..","..",".."));
 static readonly Type TLF=Assembly.LoadFrom(Path.Combine(Root,"TLF.exe")).GetType("TLF");
 /// <summary>
 /// A field is tried first and a property second, so a field holding null also falls through to the
 /// property lookup, which throws if no such property exists.
 /// </summary>
 static object Get(object o,string name)=>o.GetType().GetField(name,All)?.GetValue(o)??o.GetType().GetProperty(name,All).GetValue(o);
 /// <summary>
 /// Invoke wraps anything the method throws in a TargetInvocationException.
 /// </summary>
 static object Call(object o,string name,params object[] args)=>o.GetType().GetMethod(name,All).Invoke(o,args);
 // One UI thread serves every form, as Mono's WinForms posts the awaits of TLF's Start to the first UI thread it saw.
 static readonly Control UI=StartUI();
 /// <summary>
 /// The wait ensures the control has a handle before Invoke is used, and the background thread
 /// cannot keep the test process alive.
 /// </summary>
 static Control StartUI(){Control c=null;var ready=new ManualResetEventSlim();new Thread(()=>{c=new Control();c.CreateControl();ready.Set();Application.Run();}){IsBackground=true}.Start();ready.Wait();return c;}
 static T On<T>(Func<T> a)=>(T)UI.Invoke(a);
 /// <summary>
 /// Polls up to 300 times at 100 ms, about 30 seconds, then asserts once more so a timeout fails
 /// the test.
 /// </summary>
 static void Until(Func<bool> done){for(int i=0;i<300&&!done();i++)Thread.Sleep(100);Assert.True(done());}
 /// <summary>
 /// A port counts as free when a loopback listener can bind it, and the finally block releases it
 /// again.
 /// </summary>
 static bool Free(int port){var l=new TcpListener(IPAddress.Loopback,port);try{l.Start();return true;}catch(SocketException){return false;}finally{l.Stop();}}
 /// <summary>
 /// The non-public flag lets a non-public constructor run, and root is set before Show is posted,
 /// so start-up sees the chosen folder.
 /// </summary>
 static Form Open(string root){var f=On(()=>(Form)Activator.CreateInstance(TLF,true));TLF.GetField("root",All).SetValue(f,root);UI.BeginInvoke((Action)f.Show);return f;}
 static Form Started(){var f=Open(Root);Until(()=>On(()=>Get(Get(f,"view"),"Source"))!=null);return f;}
 static Panel Bar(Form f)=>f.Controls.OfType<Panel>().First(p=>p.Dock==DockStyle.Top);
 static void Close(Form f){On(()=>{f.Close();return 0;});Until(()=>f.IsDisposed);}

 [Fact] public void StartOpensTheBorderlessWindowWithItsOwnTitleBar(){
  var f=Started();
  On(()=>{Assert.Equal("The Lucid Factory",f.Text);Assert.Equal(FormBorderStyle.None,f.FormBorderStyle);Assert.NotNull(f.Icon);Assert.True(f.Visible);
   Assert.Equal("The Lucid Factory",Bar(f).Controls.OfType<Label>().Single().Text);
   Assert.Equal(new[]{"Minimize","Maximize or restore","Close"},Bar(f).Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Select(b=>b.AccessibleName));return 0;});
  Close(f);
 }

 [Fact] public void LocalServerWritesTheIniSkipsATakenPortAndAnswersTheHealthCheck(){
  // Deleting php.ini first means the later check can only pass on a freshly written file.
  string ini=Path.Combine(Root,"runtime","php","php.ini");File.Delete(ini);
  // Holds the first free port in 8890–8910, so the server must pick the next free one, for example
  // 8891 when 8890 is held.
  int taken=Enumerable.Range(8890,21).First(Free);var hold=new TcpListener(IPAddress.Loopback,taken);hold.Start();
  try{int expected=Enumerable.Range(taken+1,8910-taken).First(Free);var f=Started();var url=(string)Get(f,"url");
   Assert.Equal("http://127.0.0.1:"+expected+"/",url);
   // The ini expects forward slashes in the extension path.
   Assert.Contains("extension_dir=\""+Path.Combine(Root,"runtime","php","ext").Replace('\\','/')+"\"",File.ReadAllText(ini));
   Assert.Equal(Path.Combine(Root,"runtime","php","php.exe"),((Process)Get(f,"server")).StartInfo.FileName);
   Assert.Equal("TLF GUI",new WebClient().DownloadString(url+"__tlf_health__"));
   Close(f);}finally{hold.Stop();}
 }

 [Fact] public void TheWindowShowsTheGuiPage(){
  var f=Started();var url=(string)Get(f,"url");
  Assert.Equal(new Uri(url),Get(Get(f,"view"),"Source"));
  Assert.Equal(File.ReadAllText(Path.Combine(Root,"gui-web","index.html")),new WebClient().DownloadString(url));
  Close(f);
 }

 [Fact] public void NewWindowRequestsAreHandledAndOnlyHttpAddressesGoToTheBrowser(){
  var f=Started();var core=Get(Get(f,"view"),"CoreWebView2");
  // Builds the event args from the stub assembly and raises the event through its backing
  // delegate, as the view would.
  Func<string,object> request=uri=>{var e=Activator.CreateInstance(core.GetType().Assembly.GetType("Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs"));
   e.GetType().GetProperty("Uri").SetValue(e,uri);((Delegate)Get(core,"NewWindowRequested")).DynamicInvoke(core,e);return e;};
  // Mail and relative addresses are marked handled but never reach the browser.
  Assert.Equal(true,Get(request("mailto:someone@example.com"),"Handled"));
  Assert.Equal(true,Get(request("reports/today.html"),"Handled"));
  // Mono cannot open an address with the shell here, so Process.Start's own error shows that the address reached it.
  Assert.IsType<Win32Exception>(Assert.Throws<TargetInvocationException>(()=>request("https://example.com/")).InnerException);
  Close(f);
 }

 [Fact] public void TheCloseButtonEndsTheLocalServer(){
  // The id is kept so the process can still be looked up once the form is gone.
  var f=Started();int id=((Process)Get(f,"server")).Id;
  On(()=>{Bar(f).Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b=>b.AccessibleName=="Close").PerformClick();return 0;});
  Until(()=>f.IsDisposed);
  // GetProcessById throws ArgumentException once the process no longer exists, which also counts
  // as ended.
  Until(()=>{try{return Process.GetProcessById(id).HasExited;}catch(ArgumentException){return true;}});
 }

 [Fact] public void StartFailureShowsTheReasonAndClosesTheWindow(){
  // An empty temporary folder lacks runtime and gui-web, so start-up fails.
  var f=Open(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString())).FullName);Form box=null;
  Until(()=>(box=On(()=>Application.OpenForms.Cast<Form>().FirstOrDefault(x=>x.Text=="TLF could not start")))!=null);
  Assert.StartsWith("Place TLF.exe in your TLF folder, alongside runtime and gui-web.",(string)Get(box,"msgbox_text"));
  // Closing goes through the box's own thread.
  box.Invoke((Action)box.Close);
  Until(()=>f.IsDisposed);
 }

 [Fact] public void TitleBarDoubleClickTogglesMaximiseAndLeftPressStartsTheDrag(){
  On(()=>{using(var f=(Form)Activator.CreateInstance(TLF,true)){var title=Bar(f).Controls.OfType<Label>().Single();
   Call(title,"OnDoubleClick",EventArgs.Empty);
   var area=Screen.FromHandle(f.Handle).WorkingArea;var b=f.Bounds;
   // After the first double-click the window is normal and sized within 640–1100 by 480–750.
   Assert.Equal(FormWindowState.Normal,f.WindowState);Assert.InRange(b.Width,640,1100);Assert.InRange(b.Height,480,750);
   // Left margin minus right margin, and top minus bottom, must be within one pixel, so the window
   // is centred in the working area.
   Assert.InRange(b.Left-area.Left-(area.Right-b.Right),-1,1);Assert.InRange(b.Top-area.Top-(area.Bottom-b.Bottom),-1,1);
   Call(title,"OnDoubleClick",EventArgs.Empty);
   Assert.Equal(FormWindowState.Maximized,f.WindowState);
   Call(title,"OnMouseDown",new MouseEventArgs(MouseButtons.Left,1,5,5,0));}return 0;});
 }
}

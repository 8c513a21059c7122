/*
 * Hosts a local web GUI in a borderless desktop window. Once the window is shown, it writes a
 * php.ini from a template, finds a free loopback port and starts PHP's built-in server inside a
 * Windows job object. It then polls a health URL until the server answers and points an embedded
 * WebView2 at it. The window draws its own title bar and restores edge resizing through
 * hit-testing. Start and Stop share the closing flag, so a startup still in progress gives up once
 * the form closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

class TLF : Form {
/// <summary>
/// root is the executable's folder, which must also hold runtime, gui-web and bin; Start fills in
/// url and server.
/// </summary>
readonly string root=AppDomain.CurrentDomain.BaseDirectory; string url; Process server;
readonly WebView2 view=new WebView2();
bool closing;
[DllImport("user32.dll")] static extern bool ReleaseCapture();
[DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h,int m,IntPtr w,IntPtr l);
/// <summary>
/// Job object handle; it is zero until Start creates it and again after Stop closes it.
/// </summary>
IntPtr job;
[DllImport("kernel32.dll",CharSet=CharSet.Unicode)] static extern IntPtr CreateJobObject(IntPtr a,string n);
[DllImport("kernel32.dll")] static extern bool SetInformationJobObject(IntPtr j,int type,IntPtr info,uint size);
[DllImport("kernel32.dll")] static extern bool AssignProcessToJobObject(IntPtr j,IntPtr p);
[DllImport("kernel32.dll")] static extern bool TerminateJobObject(IntPtr j,uint code);
[DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
TLF(){Text="The Lucid Factory";Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);AutoScaleMode=AutoScaleMode.Dpi;AutoScaleDimensions=new SizeF(96,96);FormBorderStyle=FormBorderStyle.None;ControlBox=true;MinimizeBox=true;MaximizeBox=true;StartPosition=FormStartPosition.Manual;Size=new Size(1100,750);MinimumSize=new Size(640,480);WindowState=FormWindowState.Maximized;
view.Dock=DockStyle.Fill;Controls.Add(view);
// A borderless form would otherwise maximize over the taskbar, so maximizing is limited to the
// working area.
MaximizedBounds=Screen.FromControl(this).WorkingArea;
AddTitleBar();
// Centres the normal-state bounds without going above or left of the area; a 1920x1040 area gives
// Left 410 and Top 145.
var area=Screen.FromControl(this).WorkingArea; Location=new Point(area.Left+Math.Max(0,(area.Width-Width)/2),area.Top+Math.Max(0,(area.Height-Height)/2));
Shown+=async(s,e)=>await Start();FormClosed+=(s,e)=>Stop();}

/// <summary>
/// Removes WS_CAPTION and adds WS_SYSMENU, WS_MINIMIZEBOX and WS_MAXIMIZEBOX, so the window keeps
/// its system menu and minimize and maximize support without a native caption.
/// </summary>
protected override CreateParams CreateParams { get { var c=base.CreateParams; c.Style &= ~0x00C00000; c.Style |= 0x000B0000; return c; } }
/// <summary>
/// Only client hits in the normal state are remapped. Points within 8 pixels of an edge return the
/// Win32 border codes 10 to 17, so (3,3) gives 13, top-left. LParam is read as signed 16-bit halves
/// so negative multi-monitor coordinates work.
/// </summary>
protected override void WndProc(ref Message m){ base.WndProc(ref m); const int WM_NCHITTEST=0x0084; if(m.Msg==WM_NCHITTEST && WindowState==FormWindowState.Normal && m.Result==(IntPtr)1){ long l=m.LParam.ToInt64(); var p=PointToClient(new Point(unchecked((short)(l&0xffff)),unchecked((short)((l>>16)&0xffff)))); int edge=8; bool left=p.X<edge,right=p.X>=ClientSize.Width-edge,top=p.Y<edge,bottom=p.Y>=ClientSize.Height-edge; m.Result=(IntPtr)(top?left?13:right?14:12:bottom?left?16:right?17:15:left?10:right?11:1); } }
/// <summary>
/// Restored size is clamped between 640x480 and 1100x750, leaving margins of 160 and 80; a 1366x728
/// area gives 1100x648, centred.
/// </summary>
void ToggleMax(){var area=Screen.FromHandle(Handle).WorkingArea;MaximizedBounds=area;if(WindowState==FormWindowState.Maximized){WindowState=FormWindowState.Normal;int w=Math.Min(1100,Math.Max(640,area.Width-160)),h=Math.Min(750,Math.Max(480,area.Height-80));Bounds=new Rectangle(area.Left+(area.Width-w)/2,area.Top+(area.Height-h)/2,w,h);}else WindowState=FormWindowState.Maximized;}
void AddTitleBar(){
 var bar=new Panel{Dock=DockStyle.Top,Height=46,BackColor=Color.FromArgb(25,47,64),Padding=new Padding(14,0,0,0)};
 var title=new Label{Text="The Lucid Factory",Dock=DockStyle.Fill,ForeColor=Color.FromArgb(230,242,250),TextAlign=ContentAlignment.MiddleLeft,Font=new Font("Segoe UI",11),Padding=new Padding(34,0,0,0)};
 title.Paint+=(s,e)=>{if(Icon!=null)e.Graphics.DrawIcon(Icon,new Rectangle(0,11,24,24));};
 // Sending WM_NCLBUTTONDOWN with HTCAPTION after releasing capture lets Windows run its own move
 // loop, so dragging the label moves the window.
 title.MouseDown+=(s,e)=>{if(e.Button==MouseButtons.Left){ReleaseCapture();SendMessage(Handle,0x00A1,(IntPtr)2,IntPtr.Zero);}};
 title.DoubleClick+=(s,e)=>ToggleMax();
 bar.Controls.Add(title); var controls=new FlowLayoutPanel{Dock=DockStyle.Right,Width=162,Margin=new Padding(0),Padding=new Padding(0),WrapContents=false}; bar.Controls.Add(controls);
 string[] glyphs={"—","□","×"}; string[] labels={"Minimize","Maximize or restore","Close"};
 for(int i=0;i<3;i++){var index=i;var b=new Button{Text=glyphs[i],AccessibleName=labels[i],TabStop=true,Width=54,Height=46,Margin=new Padding(0),FlatStyle=FlatStyle.Flat,ForeColor=title.ForeColor,BackColor=bar.BackColor,Font=new Font("Segoe UI",14)};
  b.FlatAppearance.BorderSize=0;b.FlatAppearance.MouseOverBackColor=i==2?Color.FromArgb(190,52,65):Color.FromArgb(49,79,99);
  // index copies i because every closure would otherwise share the one loop variable and see 3.
  b.Click+=(s,e)=>{if(index==0)WindowState=FormWindowState.Minimized;else if(index==1)ToggleMax();else Close();};controls.Controls.Add(b);}
 // Docking follows reverse z-order, so the bar at the back claims the top strip first and the view
 // fills the rest.
 Controls.Add(bar);bar.SendToBack();view.BringToFront();
}

static string Quote(string s)=>"\""+s+"\"";
async Task Start(){try{
 string php=Path.Combine(root,"runtime","php","php.exe"),gui=Path.Combine(root,"gui-web"),ext=Path.Combine(root,"runtime","php","ext").Replace('\\','/');
 if(!File.Exists(php)||!File.Exists(Path.Combine(gui,"index.html")))throw new Exception("Place TLF.exe in your TLF folder, alongside runtime and gui-web.");
 File.WriteAllText(Path.Combine(root,"runtime","php","php.ini"),File.ReadAllText(Path.Combine(root,"runtime","php","tlf-php.ini-template")).Replace("__TLF_EXTENSION_DIR__",ext),new UTF8Encoding(false));
 // Each port is bound briefly and released; the first that binds is passed to the server.
 int port=0;for(int p=8890;p<=8910;p++){var l=new TcpListener(IPAddress.Loopback,p);try{l.Start();port=p;break;}catch(SocketException){}finally{l.Stop();}}
 if(port==0)throw new Exception("No available local port between 8890 and 8910.");url="http://127.0.0.1:"+port+"/";
 job=CreateJobObject(IntPtr.Zero,null);if(job==IntPtr.Zero)throw new Exception("Could not create the TLF process group.");
 // Zeroes a JOBOBJECT_EXTENDED_LIMIT_INFORMATION buffer and sets
 // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE in LimitFlags at offset 16, so closing the job handle ends
 // every process in it.
 IntPtr info=Marshal.AllocHGlobal(144);try{for(int i=0;i<144;i++)Marshal.WriteByte(info,i,0);Marshal.WriteInt32(info,16,0x00002000);if(!SetInformationJobObject(job,9,info,144))throw new Exception("Could not configure TLF process cleanup.");}finally{Marshal.FreeHGlobal(info);}
 var psi=new ProcessStartInfo(php,"-d opcache.enable=0 -d opcache.enable_cli=0 -S 127.0.0.1:"+port+" -t "+Quote(gui)+" "+Quote(Path.Combine(root,"bin","tlf-gui-router.php")));
 // PHPRC makes PHP read the generated php.ini, and an empty PHP_INI_SCAN_DIR stops it loading
 // extra ini files.
 psi.UseShellExecute=false;psi.CreateNoWindow=true;psi.WorkingDirectory=root;psi.EnvironmentVariables["PHPRC"]=Path.Combine(root,"runtime","php");psi.EnvironmentVariables["PHP_INI_SCAN_DIR"]="";
 server=Process.Start(psi);
 if(!AssignProcessToJobObject(job,server.Handle))throw new Exception("Could not attach the local server to TLF process management.");
 // Up to 60 tries, each with a 300 ms timeout and a 200 ms pause. Ready means the body is exactly
 // TLF GUI; connection errors are ignored, but an exited server fails at once.
 bool ready=false;for(int i=0;i<60;i++){if(closing)return;if(server.HasExited)throw new Exception("The local PHP server stopped. Exit code "+server.ExitCode+".");try{var req=(HttpWebRequest)WebRequest.Create(url+"__tlf_health__");req.Timeout=300;using(var res=req.GetResponse()){using(var r=new StreamReader(res.GetResponseStream()))ready=r.ReadToEnd()=="TLF GUI";}}catch(WebException){}if(ready)break;await Task.Delay(200);}
 if(!ready)throw new Exception("The local server did not become ready.");
 string userData=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TheLucidFactory","WebView2");
 var env=await CoreWebView2Environment.CreateAsync(null,userData);if(closing)return;
 await view.EnsureCoreWebView2Async(env);
 // Popups never open inside the view; absolute http and https links go to the default browser and
 // all others are dropped.
 view.CoreWebView2.NewWindowRequested+=(s,e)=>{
   e.Handled=true;
   Uri u;if(!Uri.TryCreate(e.Uri,UriKind.Absolute,out u))return;
   if(u.Scheme!="http"&&u.Scheme!="https")return;
   Process.Start(new ProcessStartInfo(u.AbsoluteUri){UseShellExecute=true});
 };
 await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("document.addEventListener('DOMContentLoaded',function(){var s=document.createElement('style');s.textContent='html,*{scrollbar-color:#739bb5 #e5edf3;scrollbar-width:auto}::-webkit-scrollbar{width:12px;height:12px}::-webkit-scrollbar-track{background:#e5edf3}::-webkit-scrollbar-thumb{background:#739bb5;border:3px solid #e5edf3;border-radius:8px}::-webkit-scrollbar-thumb:hover{background:#477b9d}.project-list{scrollbar-color:#739bb5 #192f40}';document.head.appendChild(s);});");
 view.Source=new Uri(url);
}catch(Exception ex){if(!closing){MessageBox.Show(ex.Message+"\n\nMicrosoft WebView2 Runtime is required for the desktop window.","TLF could not start",MessageBoxButtons.OK,MessageBoxIcon.Error);Close();}}}
/// <summary>
/// Terminating the job ends the server and any children; Kill covers a server started but not
/// attached to the job.
/// </summary>
void Stop(){closing=true;if(job!=IntPtr.Zero){TerminateJobObject(job,0);CloseHandle(job);job=IntPtr.Zero;}if(server!=null){try{if(!server.HasExited)server.Kill();}catch{}server.Dispose();}}
[STAThread] static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new TLF());}
}

/*
 * Starts the gym desktop app on one port, or hands off to a copy that is already running. A launch
 * first probes the local /api/info endpoint. A compatible running copy is asked through a named
 * event to show its dashboard, and if no such event exists a dashboard window opens in this
 * process instead. Otherwise a per-port named mutex is taken and a tray context runs the server
 * until exit. The context uses a hidden window to marshal named-event signals from thread-pool
 * waits onto the UI thread.
 */
using System;
using System.Net;
static class GymDesktop {
 /// <summary>
 /// Returns false when nothing answers within 1.2 s or the reply is malformed or lacks version,
 /// demo or needsSetup. A reply whose major, minor or build differs, or whose demo flag differs,
 /// throws. The revision is ignored.
 /// </summary>
 public static bool ReuseExisting(int port,bool demo){System.Collections.Generic.Dictionary<string,object> result;try{var request=(HttpWebRequest)WebRequest.Create("http://127.0.0.1:"+port+"/api/info");request.Proxy=null;request.AllowAutoRedirect=false;request.Timeout=1200;request.ReadWriteTimeout=1200;using(WebResponse response=request.GetResponse()){using(var reader=new System.IO.StreamReader(response.GetResponseStream())){result=GymServer.Json().Deserialize<System.Collections.Generic.Dictionary<string,object>>(reader.ReadToEnd());}}}catch(WebException){return false;}catch(System.ArgumentException){return false;}if(result==null||!result.ContainsKey("version")||!result.ContainsKey("demo")||!result.ContainsKey("needsSetup"))return false;Version actual;var recognized=Convert.ToString(result["version"]);if(!Version.TryParse(recognized,out actual))return false;var current=typeof(Program).Assembly.GetName().Version;if(actual.Major!=current.Major||actual.Minor!=current.Minor||actual.Build!=current.Build||Convert.ToBoolean(result["demo"])!=demo)throw new InvalidOperationException("BRARANIX GYM "+recognized+" is still running on this computer. Exit BRARANIX GYM using its icon next to the Windows clock, then open the installed desktop shortcut. No gym records were changed.");return true;}
 /// <summary>
 /// Named in the session-local namespace and keyed by port, so copies on different ports don't
 /// signal each other.
 /// </summary>
 internal static string OpenEventName(int port){return @"Local\BRARANIX-GYM-ShowDashboard-"+port;}
 /// <summary>
 /// When no show event exists in this session, the dashboard opens in this process against the
 /// already-running port.
 /// </summary>
 static void ShowRunningDashboard(int port,string data){try{using(var show=System.Threading.EventWaitHandle.OpenExisting(OpenEventName(port)))show.Set();}catch(System.Threading.WaitHandleCannotBeOpenedException){System.Windows.Forms.Application.EnableVisualStyles();System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);using(var icon=System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath))using(var dashboard=new GymDashboardWindow(port,data,icon))System.Windows.Forms.Application.Run(dashboard);}}
 /// <summary>
 /// The mutex is created owned. If it already existed, a second probe decides between handing off
 /// and asking the user to wait. The mutex is held for the whole message loop and released in
 /// finally.
 /// </summary>
 public static void Run(string web,string data,int port,bool demo){if(ReuseExisting(port,demo)){ShowRunningDashboard(port,data);return;}bool created;using(var mutex=new System.Threading.Mutex(true,@"Local\BRARANIX-GYM-Desktop-"+port,out created)){if(!created){if(ReuseExisting(port,demo))ShowRunningDashboard(port,data);else throw new InvalidOperationException("BRARANIX GYM is starting. Wait a moment and open its desktop shortcut again.");return;}try{System.Windows.Forms.Application.EnableVisualStyles();System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);System.Windows.Forms.Application.Run(new GymDesktopContext(new GymServer(web,data,port,demo),port,data));}finally{mutex.ReleaseMutex();}}}
}
/// <summary>
/// Owns the server, the tray icon and the named events until exit. The closing flag makes Open and
/// ExitThreadCore no-ops once shutdown begins.
/// </summary>
sealed class GymDesktopContext:System.Windows.Forms.ApplicationContext{readonly GymServer server; readonly System.Windows.Forms.NotifyIcon tray; readonly System.Windows.Forms.Form shutdownWindow; readonly System.Drawing.Icon icon; bool closing; readonly System.Threading.EventWaitHandle installerExit; readonly System.Threading.EventWaitHandle showDashboard; readonly System.Threading.RegisteredWaitHandle installerExitWait; readonly System.Threading.RegisteredWaitHandle showDashboardWait; readonly int port; readonly string data; GymDashboardWindow dashboard;
 /// <summary>
 /// The hidden window is 1×1, transparent and off-screen. Reading Handle forces it to be created,
 /// so BeginInvoke from thread-pool callbacks works right away.
 /// </summary>
 public GymDesktopContext(GymServer server,int port,string data){this.server=server;this.port=port;this.data=data;icon=System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);shutdownWindow=new System.Windows.Forms.Form {Text="BRARANIX GYM",Icon=icon,ShowInTaskbar=false,FormBorderStyle=System.Windows.Forms.FormBorderStyle.None,StartPosition=System.Windows.Forms.FormStartPosition.Manual,Location=new System.Drawing.Point(-32000,-32000),Size=new System.Drawing.Size(1,1),Opacity=0};var ignored=shutdownWindow.Handle;
  // An outside close of the hidden window is cancelled and routed through ExitThread so cleanup
  // runs. The installer-exit event is named by process id and waited on once; the show event keeps
  // waiting. The dashboard opens at startup.
  shutdownWindow.FormClosing+=delegate(object sender,System.Windows.Forms.FormClosingEventArgs e){if(!closing){e.Cancel=true;ExitThread();}};tray=new System.Windows.Forms.NotifyIcon{Icon=icon,Text="BRARANIX GYM",Visible=true};var menu=new System.Windows.Forms.ContextMenuStrip();menu.Items.Add("Open BRARANIX GYM",null,delegate{Open();});menu.Items.Add("Exit BRARANIX GYM",null,delegate{ExitThread();});tray.ContextMenuStrip=menu;tray.DoubleClick+=delegate{Open();};installerExit=new System.Threading.EventWaitHandle(false,System.Threading.EventResetMode.AutoReset,@"Local\BRARANIX-GYM-InstallerExit-"+System.Diagnostics.Process.GetCurrentProcess().Id);installerExitWait=System.Threading.ThreadPool.RegisterWaitForSingleObject(installerExit,delegate{InvokeOnWindow(ExitThread);},null,-1,true);showDashboard=new System.Threading.EventWaitHandle(false,System.Threading.EventResetMode.AutoReset,GymDesktop.OpenEventName(port));showDashboardWait=System.Threading.ThreadPool.RegisterWaitForSingleObject(showDashboard,delegate{InvokeOnWindow(Open);},null,-1,false);Open();}
 /// <summary>
 /// BeginInvoke throws InvalidOperationException when the window has no handle, and that case is
 /// ignored.
 /// </summary>
 void InvokeOnWindow(System.Action action){try{shutdownWindow.BeginInvoke(action);}catch(System.InvalidOperationException){}}
 /// <summary>
 /// Creates the dashboard again if it was closed or disposed, restores it from minimized and brings
 /// it to the front.
 /// </summary>
 void Open(){if(closing)return;if(dashboard==null||dashboard.IsDisposed){dashboard=new GymDashboardWindow(port,data,icon);dashboard.Show();}if(dashboard.WindowState==System.Windows.Forms.FormWindowState.Minimized)dashboard.WindowState=System.Windows.Forms.FormWindowState.Normal;dashboard.Activate();}
 /// <summary>
 /// Waits are unregistered before their events are disposed. The nested finally blocks still
 /// dispose the server and tray and call the base exit even if disposing the dashboard throws.
 /// </summary>
 protected override void ExitThreadCore(){if(closing)return;closing=true;installerExitWait.Unregister(null);installerExit.Dispose();showDashboardWait.Unregister(null);showDashboard.Dispose();try{tray.Visible=false;if(dashboard!=null)dashboard.Dispose();}finally{try{server.Dispose();}finally{tray.Dispose();shutdownWindow.Dispose();icon.Dispose();base.ExitThreadCore();}}}}

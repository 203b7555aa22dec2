/*
 * Hosts the local dashboard in a WebView2 control that stays hidden until the first page loads,
 * with a status label shown until then or on failure. The browser is created after the form is
 * shown, using its own profile folder. Every navigation is held to the local server's origin, and
 * user-opened popups either open another window on the same profile or go to the system browser.
 */
using System;
sealed class GymDashboardWindow:System.Windows.Forms.Form{
 readonly Uri initialPage;readonly string profile;readonly Microsoft.Web.WebView2.WinForms.WebView2 view;readonly System.Windows.Forms.Label status;
 public GymDashboardWindow(int port,string data,System.Drawing.Icon icon):this(new Uri("http://127.0.0.1:"+port+"/api/open"),System.IO.Path.GetFullPath(data)+"-webview",icon){}
 GymDashboardWindow(Uri page,string profile,System.Drawing.Icon icon){
  initialPage=page;this.profile=profile;Text="BRARANIX GYM";Icon=icon;StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen;Size=new System.Drawing.Size(1280,850);MinimumSize=new System.Drawing.Size(700,500);
  view=new Microsoft.Web.WebView2.WinForms.WebView2{Dock=System.Windows.Forms.DockStyle.Fill,Visible=false};
  status=new System.Windows.Forms.Label{Dock=System.Windows.Forms.DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleCenter,Text="Opening BRARANIX GYM…"};
  Controls.Add(view);Controls.Add(status);
 }
 /// <summary>
 /// Paths and queries are not compared, so any page on the local origin counts as local.
 /// </summary>
 bool IsLocal(Uri uri){return uri.Scheme==initialPage.Scheme&&uri.Host==initialPage.Host&&uri.Port==initialPage.Port;}
 protected override async void OnShown(EventArgs e){
  base.OnShown(e);
  try{
   var environment=await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null,profile,null);
   // The form may have closed during the await, so work stops before touching disposed controls.
   if(IsDisposed||Disposing)return;
   await view.EnsureCoreWebView2Async(environment);
   if(IsDisposed||Disposing)return;
   view.CoreWebView2.Settings.AreDevToolsEnabled=false;
   view.CoreWebView2.Settings.IsWebMessageEnabled=false;
   view.CoreWebView2.NavigationStarting+=delegate(object sender,Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs args){
    // Unparseable and non-local addresses are cancelled, including redirects.
    Uri uri;args.Cancel=!Uri.TryCreate(args.Uri,UriKind.Absolute,out uri)||!IsLocal(uri);
   };
   view.CoreWebView2.NewWindowRequested+=delegate(object sender,Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs args){
    // Handling the request stops WebView2 opening its own popup; windows the user did not trigger
    // are dropped.
    args.Handled=true;Uri uri;if(!args.IsUserInitiated||!Uri.TryCreate(args.Uri,UriKind.Absolute,out uri))return;
    if(IsLocal(uri))new GymDashboardWindow(uri,profile,Icon).Show(this);
    else if(uri.Scheme==Uri.UriSchemeHttps||uri.Scheme==Uri.UriSchemeHttp){try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true});}catch(Exception ex){System.Windows.Forms.MessageBox.Show(this,ex.Message,Text);}}
   };
   view.CoreWebView2.NavigationCompleted+=delegate(object sender,Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs args){
    // Blocked navigations report OperationCanceled, so they leave the current display unchanged.
    if(args.IsSuccess){status.Visible=false;view.Visible=true;}else if(args.WebErrorStatus!=Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.OperationCanceled){status.Text="BRARANIX GYM could not load its local dashboard. Close this window and open BRARANIX GYM again.";status.Visible=true;view.Visible=false;}
   };
   view.CoreWebView2.Navigate(initialPage.AbsoluteUri);
  }catch(Exception ex){if(IsDisposed||Disposing)return;status.Text=ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException?"BRARANIX GYM requires the Microsoft Edge WebView2 Runtime. Install the runtime and reopen BRARANIX GYM.":"BRARANIX GYM could not start its embedded dashboard. "+ex.Message;}
 }
}

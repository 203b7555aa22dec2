/*
 * Runs the club's local management core: the constructor decrypts or creates the store, seeds demo
 * data when needed, drops devices whose adapter is not one of the kept vendors, and only then
 * starts the loopback listener and the background services. Every change to the in-memory store
 * reaches disk through Save, which encrypts the JSON for the current Windows user. Requests
 * resolve a Session through Current and are checked by Require. State builds the
 * permission-filtered snapshot sent to the front-end. The remaining helpers validate input, record
 * payments, and call the remote API through Remote.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class GymServer : IDisposable {
  /// <summary>
  /// Shared lock object for the dictionaries and store below.
  /// </summary>
  readonly Object gate = new Object();
  readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
  readonly Dictionary<string, Tuple<int, DateTime>> failures = new Dictionary<string, Tuple<int, DateTime>>();
  readonly Dictionary<string, DateTime> lastStates = new Dictionary<string, DateTime>();
  readonly Dictionary<string, DeviceConnection> deviceConnections = new Dictionary<string, DeviceConnection>();
  /// <summary>
  /// Fresh random value on every construction, so it changes each time the server starts.
  /// </summary>
  string managementEpoch = Guid.NewGuid().ToString("N");
  /// <summary>
  /// Admits one holder at a time, so online syncs cannot overlap.
  /// </summary>
  readonly SemaphoreSlim onlineSyncGate = new SemaphoreSlim(1, 1);
  /// <summary>
  /// Generated anew for each instance, so it does not survive a restart.
  /// </summary>
  public readonly string Key = Random(24);
  string mobileFailure = "";
  readonly Dictionary<String,ImportPreview> importPreviews = new Dictionary<String,ImportPreview>();
  /// <summary>
  /// Admits at most 16 concurrent holders.
  /// </summary>
  readonly SemaphoreSlim mobileSlots = new SemaphoreSlim(16, 16);
  readonly Dictionary<string,Tuple<int,DateTime>> mobileAttempts = new Dictionary<string,Tuple<int,DateTime>>();
  public GymServer(string web, string data, int port, bool demonstration) {
    root = Path.GetFullPath(web); folder = data; Port = port; demo = demonstration;
    if(!demo) AccountProfileReplacement.Apply(folder, "gym.bin", File.Exists);
    Directory.CreateDirectory(folder);
    string file = Path.Combine(folder,"gym.bin");
    // DPAPI with CurrentUser scope means only the same Windows account can decrypt the file. With
    // no file, the server starts from an empty Store.
    db = File.Exists(file) ? Json().Deserialize<Store>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser))) : new Store();
    // Seeding only when there are no members keeps a restarted demo from adding duplicates.
    if(demo && db.members.Count == 0) {
      db.devices.Add(new Device{ id="demo-gate", name="Main entrance", model="SpeedFace-V5L · ZAM230", location="Reception", adapter="demo", capabilities=new []{"card","face","fingerprint"}});
      db.members.Add(new Member{ id="1001", name="Alex Morgan", phone="0750 123 4567", card="81001001", start=Stamp(DateTime.Now.AddDays(-8)), end=Stamp(DateTime.Now.AddDays(22)), methods=new []{"card","face"}, deviceId="demo-gate", sync="Demo only"});
      db.members.Add(new Member{ id="1002", name="Sara Ahmed", phone="0750 234 5678", start=Stamp(DateTime.Now.AddMonths(-2)), end=Stamp(DateTime.Now.AddMonths(4)), plan="6m", methods=new []{"fingerprint"}, deviceId="demo-gate", sync="Demo only"});
      db.members.Add(new Member{ id="1003", name="Daniel Lee", start=Stamp(DateTime.Now.AddDays(-35)), end=Stamp(DateTime.Now.AddDays(-5)), methods=new []{"face"}, deviceId="demo-gate", sync="Demo only"});
      db.receipts.Add(new Receipt{ member="1001", name="Alex Morgan", amount=50000, currency="IQD", action="Registration"});
      Save();
    }
    // Runs before the listener starts, so no served state ever lists a removed device.
    UseSupportedVendors();
    // Binds to loopback only, so only this PC can connect. The accept loop runs on the thread
    // pool.
    listener = new TcpListener(IPAddress.Loopback, port); listener.Start(); Task.Run(new Action(Accept));
    StartMobile();
    StartOnline();
		StartEntryMonitoring();
    StartGymUpdates();
  }
  void UseSupportedVendors() {
    // Ids are captured before RemoveAll below, because members and deliveries still need them
    // afterwards.
    string[] removed = db.devices.Where(d=>d.adapter!="hik-sdk" && d.adapter!="hik-isapi" && d.adapter!="akuvox").Select(d=>d.id).ToArray();
    // With nothing to remove, nothing is logged or saved and no backup is made.
    if(removed.Length==0) return;
    string path=Path.Combine(folder,"gym.bin"), backup=Path.Combine(folder,"gym-before-hikvision-only.bin");
    // The backup is copied only once and never overwritten, so it holds the store as it was before
    // the first removal.
    if(File.Exists(path) && !File.Exists(backup)) File.Copy(path,backup);
    db.devices.RemoveAll(d=>d.adapter!="hik-sdk" && d.adapter!="hik-isapi" && d.adapter!="akuvox");
    foreach(Member m in db.members) { string[] before = MemberDevices(m);
      // Only members that referenced a removed device change. deviceId falls back to the first
      // remaining id, or to empty when none remain.
      if(before.Any(id=>removed.Contains(id))) { m.deviceIds=before.Where(id=>!removed.Contains(id)).ToArray(); m.deviceId=m.deviceIds.FirstOrDefault() ?? ""; m.sync=demo ? "Demo only" : "Pending · device assignment removed"; }}
    if(db.deliveries!=null) db.deliveries.RemoveAll(r=>removed.Contains(r.deviceId));
    // A demo left with no devices gets one test device, so the demo screens stay usable.
    if(demo && db.devices.Count==0) db.devices.Add(new Device{id="hikvision-test",manufacturer="Hikvision",adapter="hik-sdk",name="Hikvision test device",model="DS-K1T320MFWX",host="192.168.1.105",port=8000,transport="tcp",capabilities=new []{"card","face","fingerprint","password"},doorNames=new[]{"Main entrance"}});
    // Renames a leftover demo controller, in demo mode only.
    foreach(Device d in db.devices.Where(d=>demo && d.name=="Hikvision demo controller")) {
      d.name="Hikvision test device"; d.model="DS-K1T320MFWX"; d.host="192.168.1.105"; d.adapter="hik-sdk"; d.port=8000; d.transport="tcp"; d.capabilities=new []{"card","face","fingerprint","password"};
    }
    Log("system","Supported device configuration","devices",removed.Length+" unsupported connections removed; member and payment records retained; encrypted backup preserved."); Save();
  }
  /// <summary>
  /// Writes to a temp file first and then swaps it in, so a failed write never leaves a
  /// half-written gym.bin. File.Replace keeps the previous file as .bak. On the very first save
  /// there is nothing to replace, so the temp file is moved instead.
  /// </summary>
  void Save() { byte[] clear = Encoding.UTF8.GetBytes(Json().Serialize(db)), protectedBytes = ProtectedData.Protect(clear,null,DataProtectionScope.CurrentUser);
    string path = Path.Combine(folder,"gym.bin"), temp = path+".tmp"; File.WriteAllBytes(temp,protectedBytes);
    if(File.Exists(path)) File.Replace(temp,path,path+".bak"); else File.Move(temp,path); }
  void Log(String user,String action,String target,String detail) { db.history.Add(new Audit{user=user,action=action,target=target,detail=detail}); }
  /// <summary>
  /// PBKDF2 with 120000 iterations gives a 32-byte key, returned as base64. The salt must be valid
  /// base64, or FromBase64String throws.
  /// </summary>
  static string Hash(string password,string salt) { using(var k=new Rfc2898DeriveBytes(password,Convert.FromBase64String(salt),120000)) return Convert.ToBase64String(k.GetBytes(32)); }
  /// <summary>
  /// Compares in constant time over the shorter length and folds the length difference into d.
  /// Example: "ab" against "abc" gives 2^3=1, so the result is false without an early exit.
  /// </summary>
  static bool Equal(string a,string b) { byte[] x=Encoding.UTF8.GetBytes(a),y=Encoding.UTF8.GetBytes(b); int d=x.Length^y.Length; for(int i=0;i<Math.Min(x.Length,y.Length);i++) d|=x[i]^y[i]; return d==0; }
  Account PasswordAccount(string name,string pass,string role,bool enabled) {
    if(!Regex.IsMatch(name,"^[A-Za-z0-9._-]{3,32}$")) throw new Exception("Username must contain 3–32 English letters, digits, dots or dashes.");
    // The upper bound comes from GymRememberedSignInLimit.
    if(pass.Length<8 || pass.Length>GymRememberedSignInLimit) throw new Exception("Use a password of 8–128 characters.");
    string salt=Convert.ToBase64String(Encoding.UTF8.GetBytes(Random(16)));
    return new Account{name=name,salt=salt,hash=Hash(pass,salt),role=role,enabled=enabled};
  }
  Session Current(string cookie) {
    // Demo mode skips the cookie and returns an admin with every page that never expires.
    if(demo) return new Session{name="demo",role="admin",permissions=GymPagePermissions.Pages.ToArray(),expires=DateTime.MaxValue};
    string token=GymSessionCookie(cookie); Session s; Account a;
    // A session counts only if it is unexpired in UTC and its account still exists. It is rebuilt
    // from the account each time, so role or permission changes apply at once.
    if(sessions.TryGetValue(token,out s) && s.expires>DateTime.UtcNow && (a=db.accounts.Find(x=>x.name==s.name))!=null) return AccountSession(a,s.expires);
    // Falls back to the remembered sign-in lookup when there is no live session.
    return FindGymRememberedSignIn(token); }
  /// <summary>
  /// A null session means not signed in. Otherwise the call passes if the role is listed or the
  /// session carries page-permission authorization.
  /// </summary>
  static void Require(Session user,params string[] roles) { if(user==null) throw new Exception("Sign in to continue."); if(!roles.Contains(user.role) && !user.pagePermissionAuthorized) throw new Exception("Your account does not have permission for this action."); }
  /// <summary>
  /// Non-admins see only the active, status and message entries of the license.
  /// </summary>
  object State(Session u) { var license=GymLicenseStatus(); if(u.role!="admin") license=new Dictionary<string,object>(license.Where(p=>new[]{"active","status","message"}.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value));
    // Each list is empty unless the user holds at least one of the named pages.
    List<Member> members=GymPagePermissions.Any(u,"add","search","plans","accounting")?db.members:new List<Member>();
    List<Device> devices=GymPagePermissions.Any(u,"add","search","doors","archive")?db.devices:new List<Device>();
    List<MembershipPlan> plans=GymPagePermissions.Any(u,"add","search","plans","accounting")?db.plans:new List<MembershipPlan>();
    // Members expose only a hasAccessPassword flag, never the password. nextMemberId is computed
    // only for users with the add page.
    return new { license, demo, user=new {u.name,u.role,permissions=u.role=="admin"?GymPagePermissions.Pages.ToArray():u.permissions??new string[0],canSuspend=GymPagePermissions.CanSuspend(u)}, permissionPages=GymPagePermissions.Pages.ToArray(), nextMemberId=GymPagePermissions.Has(u,"add")?NextMemberId():null,
      members=members.Select(m=>new{m.id,m.name,m.phone,m.card,m.start,m.end,m.plan,isPoints=m.isPoints,pointsRemaining=m.pointsRemaining,pointsGranted=m.pointsGranted,mobileTest=m.mobileTest,m.deviceId,deviceIds=MemberDevices(m),m.methods,hasAccessPassword=!String.IsNullOrEmpty(m.accessPassword),m.suspended,m.sync,m.notes,status=Status(m)}),
      devices=devices.Select(new ReaderView{server=this,u=u}.Describe),
      syncDeliveries=u.role=="admin"?(db.deliveries??new List<DeliveryRecord>()).Select(r=>new{r.memberId,r.deviceId,r.sentAt,r.checkedAt,r.status,r.message,current=DeliveryCurrent(r)}).ToArray():null,
      mobile=u.role=="admin"?MobileConfig():null,
      memberPortalEnabled=db.mobile!=null && db.mobile.enabled,
      online=u.role=="admin"?OnlineStatus():null,
      gym=db.gym??new GymProfile(), defaultPlan=db.defaultPlan, plans=plans,
      history=GymPagePermissions.Has(u,"history")?db.history.OrderByDescending(x=>x.time).Take(2000).ToArray():new Audit[0],
      receipts=GymPagePermissions.Has(u,"accounting")?db.receipts.ToArray():new Receipt[0],
      users=u.role=="admin"?db.accounts.Select(a=>new{a.name,a.role,a.enabled,permissions=AccountPermissions(a),permissionsExplicit=a.permissions!=null}).ToArray():null };
  }
  Member FindMember(string id) { var m=db.members.Find(x=>x.id==id); if(m==null) throw new Exception("Member not found."); return m; }
  Device FindDevice(string id) { var d=db.devices.Find(x=>x.id==id); if(d==null) throw new Exception("Select an access-control connection."); return d; }
  /// <summary>
  /// Allows at most 11 entries, each from the built-in set. An empty array passes.
  /// </summary>
  static void ValidateDeviceIcons(string[] icons) { if(icons.Length>11 || icons.Any(x=>!new[]{"men","women","parking","sliding-door","speed-gate","barrier","door","accessible","entry","exit","staff"}.Contains(x))) throw new Exception("Select icons from the built-in library."); }
  /// <summary>
  /// Unlike icons, an empty method list is rejected.
  /// </summary>
  static void ValidateMethods(string[] methods) { if(methods.Length==0 || methods.Any(x=>!new[]{"card","face","fingerprint","password"}.Contains(x))) throw new Exception("Choose Card, Face, Fingerprint or Password."); }
  /// <summary>
  /// A blank amount is not a payment: the method returns without adding a receipt.
  /// </summary>
  void Payment(Dictionary<String,object> b, Member m, String action) { String raw=S(b,"amount"); if(raw=="") return; decimal amount;
    // AllowDecimalPoint alone rejects signs and thousands separators: "12.50" passes, "-5" and
    // "1,000" fail. Amounts run from 0 to 999999999999. The receipt copies the member's current
    // name.
    if(!decimal.TryParse(raw,System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out amount) || amount<0 || amount>999999999999m) throw new Exception("Enter a valid payment amount."); String currency=S(b,"currency"); if(currency!="IQD" && currency!="USD") throw new Exception("Choose IQD or USD."); db.receipts.Add(new Receipt{member=m.id,name=m.name,amount=amount,currency=currency,action=action}); }
  /// <summary>
  /// Applies the same checks as Payment without adding a receipt, so a request can be rejected
  /// before anything else changes.
  /// </summary>
  static void ValidatePayment(Dictionary<String,object> b) { if(S(b,"amount")=="") return; decimal amount; if(!decimal.TryParse(S(b,"amount"),System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out amount) || amount<0 || amount>999999999999m || !new[]{"IQD","USD"}.Contains(S(b,"currency"))) throw new Exception("Enter a valid payment and currency."); }
  static void ValidateUrl(string url) { Uri u; if(!Uri.TryCreate(url,UriKind.Absolute,out u) || u.UserInfo!="" || u.Query!="" || u.Fragment!="" || u.AbsolutePath!="/" || (u.Scheme!="https" && (u.Scheme!="http" || !u.IsLoopback))) throw new Exception("Use an HTTPS server origin, or HTTP for a server on this PC. Do not include a path, token or password in the URL."); }
  Dictionary<string,object> Remote(Device d,string path,string method,object body) { if(d.adapter!="cvsecurity") throw new Exception("This connection has no verified live adapter. Select ZKBio CVSecurity API."); ValidateUrl(d.url); if(d.token=="") throw new Exception("Save the API token in connection settings first.");
    // ServicePointManager is process-wide, so this setting affects every later HttpWebRequest.
    ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
    // The token goes in the query, named acc_token for v2/transaction/ paths and access_token
    // otherwise. Example: "v2/transaction/list?page=1" becomes
    // ".../api/v2/transaction/list?page=1&acc_token=…".
    string url=d.url.TrimEnd('/')+"/api/"+path+(path.Contains("?") ? "&" : "?")+(path.StartsWith("v2/transaction/") ? "acc_token=" : "access_token=")+Uri.EscapeDataString(d.token);
    // Redirects are refused, no proxy is used, and connecting and reading each time out after 15
    // seconds.
    var req=(HttpWebRequest)WebRequest.Create(url); req.Method=method; req.Timeout=15000; req.ReadWriteTimeout=15000; req.AllowAutoRedirect=false; req.Proxy=null;
    try {
      // A POST without a body still sends Content-Length 0.
      if(method=="POST") { req.ContentType="application/json"; byte[] data=body==null?new byte[0]:Encoding.UTF8.GetBytes(Json().Serialize(body)); req.ContentLength=data.Length; if(data.Length>0) using(var z=req.GetRequestStream()) z.Write(data,0,data.Length); }
      // Success needs HTTP 200 and a JSON object whose code is zero or more. Exceptions thrown
      // here are plain, not WebException, so they reach the caller unchanged.
      using(var res=(HttpWebResponse)req.GetResponse()) { if(res.StatusCode!=HttpStatusCode.OK) throw new Exception("API returned a non-success HTTP response."); using(var r=new StreamReader(res.GetResponseStream())) { var parsed=Json().Deserialize<Dictionary<string,object>>(r.ReadToEnd()); if(parsed==null || !parsed.ContainsKey("code") || Convert.ToInt32(parsed["code"])<0) throw new Exception("The API rejected this operation. Check the license, permission and server logs."); return parsed; } }
    } catch(WebException) { throw new Exception("No successful API confirmation was received. Check the connection and server. For door or write commands, check the device before retrying."); }
  }
}

/*
 * Runs the member phone portal as a small HTTP server on its own listener: it admits only
 * private-network clients and serves static files, a manifest, generated icons and a
 * token-protected account lookup. Admin calls reach MobileOperation, which switches the portal on
 * or off, sets its public origin, issues or replaces member links and creates a test member. The
 * online side keeps a recent licence check, polls the online service every second for staff jobs
 * and runs allowed jobs through Operation with a short-lived session. Reads and changes of db
 * happen under lock(gate), but ManagementPoll talks to the online service outside that lock.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
internal partial class GymServer : IDisposable {
    /// <summary>
    /// Wait(0) takes a slot without blocking. If every slot is busy, the client is closed at once,
    /// and the finally returns the slot however ServeMobile ends. Accept errors are swallowed until
    /// stop is set.
    /// </summary>
    void AcceptMobile(){while(!stop)try{var client=mobileListener.AcceptTcpClient();if(!mobileSlots.Wait(0)){client.Close();continue;}Task.Run(()=>{try{ServeMobile(client);}finally{mobileSlots.Release();}});}catch{if(stop)return;}}
    /// <summary>
    /// Connections from addresses that PrivateAddress rejects are closed with no reply.
    /// </summary>
    void ServeMobile(TcpClient client){using(client)try{var remote=((IPEndPoint)client.Client.RemoteEndPoint).Address;if(!PrivateAddress(remote))return;
            client.ReceiveTimeout=client.SendTimeout=6000; NetworkStream st=client.GetStream();
            // Reads one byte at a time until the blank line that ends the headers. The 32-bit
            // window keeps only the last four bytes, so it equals 0x0D0A0D0A exactly after
            // "\r\n\r\n". A header block over 8192 bytes, or a closed stream, drops the
            // connection.
            var first=new List<byte>(); int window=0; while(first.Count<8192){int b=st.ReadByte(); if(b<0)return; first.Add((byte)b); window=((window<<8)|b); if(window==0x0D0A0D0A)break;} if(window!=0x0D0A0D0A)return;
            string[] lines=Encoding.ASCII.GetString(first.ToArray()).Split(new[]{"\r\n"},StringSplitOptions.None);
            // The request line must split into exactly three parts: method, target and version.
            string[] start=lines[0].Split(' ');
            if(start.Length!=3)return;
            var headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            // A repeated header name, compared case-insensitively, drops the request. Lines with
            // no colon, or a colon at the start, are ignored.
            foreach(var h in lines.Skip(1)){int i=h.IndexOf(':');if(i>0){if(headers.ContainsKey(h.Substring(0,i)))return;headers[h.Substring(0,i)]=h.Substring(i+1).Trim();}}
            string host; if(!headers.TryGetValue("Host",out host))return; Uri uri; if(!Uri.TryCreate("http://"+host,UriKind.Absolute,out uri))return;
            bool mobileHost=(uri.Host=="localhost"||(System.Net.IPAddress.TryParse(uri.Host,out var ip)&&PrivateAddress(ip)))&&uri.Port==Port+1;
            if(!mobileHost){Reply(st,403,"text/plain","Host rejected","");return;}
            // The query string is dropped before routing.
            string path=start[1].Split('?')[0];
            // If this throws, the outer catch sends the generic 400 reply.
            RequireStudioLicense();
            // While the portal is disabled, every path gets 503, including static files.
            lock(gate)if(!db.mobile.enabled){Reply(st,503,"text/plain","Member portal disabled by gym administrator.","");return;}
            if(start[0]=="GET"){
                // short_name is cut to 16 characters, so a 20-character gym name keeps only its
                // first 16.
                if(path=="/manifest.webmanifest"){lock(gate){var name=string.IsNullOrWhiteSpace(db.gym.name)?"BRARANIX GYM":db.gym.name;Reply(st,200,"application/manifest+json",Json().Serialize(new{name=name,short_name=name.Length>16?name.Substring(0,16):name,id="/",start_url="/",scope="/",display="standalone",background_color="#08182b",theme_color="#126ed4",icons=new[]{new{src="/icon-192.png",sizes="192x192",type="image/png",purpose="any"},new{src="/icon-512.png",sizes="512x512",type="image/png",purpose="any"}}}),"");}return;}
                if(path=="/branding"){lock(gate)Reply(st,200,"application/json; charset=utf-8",Json().Serialize(new{name=string.IsNullOrWhiteSpace(db.gym.name)?"BRARANIX GYM":db.gym.name,logo=db.gym.logo,notifications=false,pushReady=false}),"");return;}
                // A stored logo is read as a data URL: the text after the first comma is
                // base64-decoded, and with no comma the whole string is decoded. The image is
                // scaled to fit 80% of the square and centred. For example, a 1000×500 logo at 512
                // gets s=0.4096 and is drawn 409×204 at (51,154).
                if(path=="/icon-192.png"||path=="/icon-512.png"){byte[] baseIcon;lock(gate){var logo=db.gym.logo;baseIcon=string.IsNullOrEmpty(logo)?File.ReadAllBytes(Path.Combine(root,"icons","braranix-gym-square-v5.png")):Convert.FromBase64String(logo.Substring(logo.IndexOf(',')+1));}using(var mi=new MemoryStream(baseIcon))using(var src=Image.FromStream(mi))using(var bmp=new Bitmap(path.Contains("192")?192:512,path.Contains("192")?192:512))using(var g=Graphics.FromImage(bmp)){g.Clear(Color.FromArgb(8,24,43));float s=Math.Min((float)bmp.Width/src.Width,(float)bmp.Height/src.Height)*0.8f;int w=(int)(src.Width*s),h=(int)(src.Height*s);g.DrawImage(src,(bmp.Width-w)/2,(bmp.Height-h)/2,w,h);using(var o=new MemoryStream()){bmp.Save(o,ImageFormat.Png);Reply(st,200,"image/png",o.ToArray(),"");}}return;}
                if(path=="/fonts/Rudaw.ttf"){Reply(st,200,"font/ttf",File.ReadAllBytes(Path.Combine(root,"fonts","Rudaw.ttf")),"");return;}
                // Only these fixed names map to files, so the request path is never joined to a
                // disk path.
                var names=new Dictionary<string,string>{{"/","index.html"},{"/index.html","index.html"},{"/mobile.js","mobile.js"},{"/mobile.css","mobile.css"},{"/sw.js","sw.js"}};
                string file; if(!names.TryGetValue(path,out file)){Reply(st,404,"text/plain","Not found","");return;}
                string local=Path.Combine(root,"mobile",file);
                if(!File.Exists(local)){Reply(st,404,"text/plain","Not found","");return;}
                Reply(st,200,file.EndsWith(".js")?"text/javascript":file.EndsWith(".css")?"text/css":"text/html; charset=utf-8",File.ReadAllBytes(local),"");
            }else if(start[0]=="POST"&&path=="/account"){
                string origin; if(headers.TryGetValue("Origin",out origin)&&origin!="http://"+host){Reply(st,403,"text/plain","Origin rejected","");return;}
                // The body must have an explicit Content-Length between 2 and 1024 bytes. Chunked
                // bodies are refused.
                int length; if(headers.ContainsKey("Transfer-Encoding")||!headers.ContainsKey("Content-Length")||!int.TryParse(headers["Content-Length"],out length)||length<2||length>1024){Reply(st,400,"text/plain","Invalid request","");return;}
                // Read may return fewer bytes than asked, so the loop continues until the full
                // length arrives. A zero read means the peer closed the connection, and the
                // request is dropped.
                var raw=new byte[length];int got=0;while(got<length){int n=st.Read(raw,got,length-got);if(n==0)return;got+=n;}
                var body=Json().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(raw));
                string token=S(body,"token");
                lock(gate){
                    // Failures are tracked per client IP as (count, expiry).
                    var banKey=remote.ToString();Tuple<int,DateTime> banState;mobileAttempts.TryGetValue(banKey,out banState);
                    // With 20 or more failures inside a live window, the client gets 429 before
                    // the token is even checked.
                    if(banState!=null&&banState.Item1>=20&&banState.Item2>DateTime.UtcNow){Reply(st,429,"application/json","{\"error\":\"Too many invalid links. Try again in five minutes.\"}","");return;}
                    // Tokens that are not exactly 64 characters are treated as unknown without a
                    // search.
                    var m=token.Length!=64?null:db.members.FirstOrDefault(x=>x.mobileToken==token);
                    // Each bad token pushes the expiry five minutes ahead. The count grows while
                    // the window is live and restarts at 1 after it lapses. For example, 20 misses
                    // a minute apart block the client until five minutes after the last miss. Once
                    // more than 2000 IPs are tracked, expired entries are pruned.
                    if(m==null){mobileAttempts[banKey]=Tuple.Create(banState!=null&&banState.Item2>DateTime.UtcNow?banState.Item1+1:1,DateTime.UtcNow.AddMinutes(5));if(mobileAttempts.Count>2000)foreach(var k in mobileAttempts.Where(x=>x.Value.Item2<DateTime.UtcNow).Select(x=>x.Key).ToArray())mobileAttempts.Remove(k);Reply(st,401,"application/json","{\"error\":\"This account link is invalid or has been replaced. Ask the gym for a new QR.\"}","");return;}
                    // A valid token clears the client's failure record.
                    mobileAttempts.Remove(remote.ToString());
                    Reply(st,200,"application/json; charset=utf-8",Json().Serialize(PortalAccount(m)),"");
                }
            }else{Reply(st,404,"text/plain","Not found","");}
        }catch{try{Reply(client.GetStream(),400,"application/json","{\"error\":\"Unable to load account. Please try again.\"}","");}catch{}}}
    object MobileOperation(string path,Dictionary<string,object> b,Session u){
        // Every mobile operation is checked against the admin role before it runs.
        Require(u,"admin");
        if(path=="/api/mobile/config")return MobileConfig();
        if(path=="/api/mobile/settings"){string origin=S(b,"publicOrigin").Trim().TrimEnd('/');Uri parsed;if(origin!=""&&(!Uri.TryCreate(origin,UriKind.Absolute,out parsed)||parsed.Scheme!="https"||parsed.UserInfo!=""||parsed.AbsolutePath!="/"||parsed.Query!=""||parsed.Fragment!=""))throw new Exception("Use an HTTPS origin without a path, credentials or query.");if(S(b,"notifications")=="true")throw new Exception("Background notifications need HTTPS and a configured push service; this local test keeps them off.");db.mobile.enabled=S(b,"enabled")=="true";db.mobile.publicOrigin=origin;db.mobile.notifications=false;Log(u.name,"Mobile portal settings","mobile",db.mobile.enabled?"Enabled; optional push off":"Disabled");Save();return MobileConfig();}
        // Revoke replaces and saves the token before the enabled check, so the old link is void
        // even when the call then throws. Link returns the current token unchanged.
        if(path=="/api/mobile/link"||path=="/api/mobile/revoke"){var m=FindMember(S(b,"memberId"));if(path.EndsWith("revoke")){m.mobileToken=Random(32);Log(u.name,"Replace member mobile QR",m.id,"Old link revoked");Save();}if(!db.mobile.enabled)throw new Exception("Enable the member portal first.");return new{memberId=m.id,name=m.name,url=MemberMobileLink(m,S(b,"language")),message="Private account link. Anyone holding this QR can view this member account. Replace it if lost."};}
        if(path=="/api/mobile/test-member"){
            // At most one test member is created; later calls reuse it.
            var existing=db.members.FirstOrDefault(x=>x.mobileTest);
            if(existing==null){
                // An enabled, unarchived 30-visit plan is reused, and a new one is added only if
                // none exists.
                var plan=db.plans.FirstOrDefault(p=>p.enabled&&!p.archived&&p.unit=="visits"&&p.duration==30);
                if(plan==null){plan=new MembershipPlan{id="plan-"+Guid.NewGuid().ToString("N"),name="30 visits",unit="visits",duration=30};db.plans.Add(plan);}
                existing=new Member{id=NextMemberId(),name="Mobile Test Member",start=Stamp(DateTime.Now),end="2037-12-31T23:59",plan=plan.id,isPoints=true,pointsGranted=30,pointsRemaining=30,mobileTest=true,methods=new[]{"face"},sync="Local mobile test · no physical device assigned"};
                db.members.Add(existing);Log(u.name,"Create local mobile test account",existing.id,"30 test visits; no payment or device change");Save();
            }
            return new{memberId=existing.id,name=existing.name,url=MemberMobileLink(existing,S(b,"language")),message="Local test account; simulated entries never open a door or contact devices."};
        }
        // Any other path throws.
        throw new Exception("Unknown mobile operation.");}
    /// <summary>
    /// A slug is accepted when it is 3 to 32 characters of lowercase letters, digits and hyphens
    /// and does not start or end with a hyphen; any other slug yields "". For example, "my-gym"
    /// passes and "-gym" fails.
    /// </summary>
    static string ClubPortalFromSlug(string slug){return Regex.IsMatch(slug??"",@"\A[a-z0-9][a-z0-9-]{1,30}[a-z0-9]\z")?"https://"+slug+".gym.vendor.example/":"";}
    /// <summary>
    /// Needs a check the online service granted within the last 90 seconds, with up to 10 seconds
    /// of clock skew ahead. The licence file on disk must still hash to the digest stored at that
    /// check, and any expiry must be in the future. Any exception counts as unlicensed.
    /// </summary>
    bool OnlineLicensed(){
        if(!StudioLicenseAvailable())return false;
        try{var online=db.online;DateTimeOffset checkedAt,expiresAt;return(!demo&&online.licenseAllowed&&online.licenseDigest==TokenDigest(File.ReadAllText(Path.Combine(folder,"braranix-license.txt")).Trim().ToUpperInvariant())&&DateTimeOffset.TryParse(online.licenseChecked,out checkedAt)&&checkedAt<=DateTimeOffset.UtcNow.AddSeconds(10)&&checkedAt>DateTimeOffset.UtcNow.AddSeconds(-90)&&(online.licenseExpires==""||(DateTimeOffset.TryParse(online.licenseExpires,out expiresAt)&&expiresAt>DateTimeOffset.UtcNow)));}
        catch{return false;}}
    /// <summary>
    /// A fresh check returns at once. Otherwise online access is cleared before the service is
    /// asked again, so a failed check leaves it off. The athlete URL is kept only when it equals
    /// the slug's portal plus "athletes/". Service errors of type InvalidOperationException keep
    /// their message, while other failures become a generic message. Every path saves.
    /// </summary>
    void RequireOnlineLicense(){lock(gate){if(OnlineLicensed())return;db.online.licenseAllowed=false;db.online.connected=false;if(!(bool)GymLicenseStatus()["active"]){db.online.lastError="Local BRARANIX GYM activation is required. Online access also needs an assigned online license.";Save();throw new InvalidOperationException(db.online.lastError);}try{var key=File.ReadAllText(Path.Combine(folder,"braranix-license.txt")).Trim().ToUpperInvariant();var r=OnlineRequest("license-check",new{license=key,tenantId=db.online.tenantId,agentHash=TokenDigest(db.online.agentKey)});if(!r.ContainsKey("allowed")||!Convert.ToBoolean(r["allowed"]))throw new InvalidOperationException("This GYM license has no active online address in BRARANIX License Studio.");db.online.clubSlug=S(r,"slug");var clubPortal=ClubPortalFromSlug(db.online.clubSlug);var athleteUrl=S(r,"athleteUrl");db.online.verifiedAthleteUrl=clubPortal!=""&&athleteUrl==clubPortal+"athletes/"?athleteUrl:"";db.online.licenseAllowed=true;db.online.licenseDigest=TokenDigest(key);db.online.licenseChecked=DateTimeOffset.UtcNow.ToString("o");db.online.licenseExpires=S(r,"expires");db.online.loginUrl=S(r,"loginUrl");Save();}catch(InvalidOperationException ex){db.online.licenseAllowed=false;db.online.lastError=ex.Message;Save();throw;}catch{db.online.licenseAllowed=false;db.online.lastError="The BRARANIX online service did not confirm the online license. Local access remains available.";Save();throw new InvalidOperationException(db.online.lastError);}}}
    /// <summary>
    /// Polls every second until stop is set. Poll errors are ignored, and the next poll retries.
    /// </summary>
    void StartOnlineManagement(){Task.Run(async()=>{while(!stop){try{ManagementPoll();}catch{}
                await Task.Delay(1000);}});}
    void ManagementPoll(){
        // The tenant id is read under lock so the network poll below can run without holding gate.
        string tenant;lock(gate)tenant=db.online.tenantId;
        var poll=OnlineRequest("agent-poll",new{tenantId=tenant,epoch=managementEpoch});
        object jobValue;if(!poll.TryGetValue("job",out jobValue)||jobValue==null)return;
        var j=jobValue as Dictionary<string,object>;if(j==null)return;
        string id=S(j,"id"),path=S(j,"path"),userName=S(j,"username");
        object result;bool success=false;
        lock(gate){
            // Jobs that fail any of these checks are dropped silently, and no result is sent back.
            if(!db.online.enabled||!OnlineLicensed()||!db.online.managementEnabled)return;
            if(db.online.executedJobs.Contains(id))return;
            DateTimeOffset expires;if(!DateTimeOffset.TryParse(S(j,"expires"),out expires)||expires<DateTimeOffset.UtcNow)return;
            if(!ManagementPath(path))return;
            // The id is recorded and saved before the job runs, so a job that throws is never
            // rerun. Only the newest 500 ids are kept.
            db.online.executedJobs.Add(id);if(db.online.executedJobs.Count>500)db.online.executedJobs.RemoveAt(0);Save();
            // When per-staff access is configured, an account without "full" access may run only
            // /api/archive, and only if its list includes "archive". Either way, the session lasts
            // two minutes.
            try{var body=j["body"] as Dictionary<string,object>;if(body==null)throw new Exception("Invalid online request.");Account account=db.accounts.Find(a=>a.enabled&&a.name==userName);var onlineAccess=OnlineStaffAccess(account);if(db.online.staffAccess!=null&&onlineAccess!="full"&&!(path=="/api/archive"&&onlineAccess.Split(',').Contains("archive")))throw new Exception("This account cannot perform the online action.");Session sessionUser=db.online.staffAccess!=null&&onlineAccess!="full"?new Session{name=userName,role="user",permissions=new[]{"archive"},permissionsExplicit=true,expires=DateTime.UtcNow.AddMinutes(2)}:new Session{name="online:"+userName,role="admin",expires=DateTime.UtcNow.AddMinutes(2)};if(path!="/api/state")Log(sessionUser.name,"Online request",path,id);result=Operation(path,body,sessionUser);success=true;}catch(Exception ex){result=new{error=ex.Message};}
        }
        // The result is sent up to three times, one second apart, outside the lock.
        for(int retry=0;retry<3;retry++)try{OnlineRequest("agent-result",new{tenantId=tenant,id=id,success=success,data=result});break;}catch{if(retry==2)break;Thread.Sleep(1000);}}
    /// <summary>
    /// Allows exact paths plus any path under the listed prefixes.
    /// </summary>
    static bool ManagementPath(string path){return path=="/api/state"||path=="/api/defaults"||path=="/api/license"||path=="/api/archive"||path=="/api/plan/save"||path=="/api/plan/create"||new[]{"/api/member/","/api/device/","/api/doors/","/api/door/","/api/connection/","/api/gym/","/api/user/","/api/points/","/api/mobile/","/api/online/","/api/maintenance/","/api/enrollment/","/api/sync/"}.Any(path.StartsWith);}
    /// <summary>
    /// Returns the SHA-256 of the UTF-8 text as 64 lowercase hex characters.
    /// </summary>
    static string TokenDigest(string token){using(var hash=SHA256.Create())return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(token))).Replace("-","").ToLowerInvariant();}
    bool IncludeAllOnlineMembers(bool createTokens){
        var currentIds=db.members.Select(m=>m.id).ToArray();
        // Reports a change when the member ids differ in content or order from the stored list.
        bool changed=db.online.memberIds==null||!db.online.memberIds.SequenceEqual(currentIds);db.online.memberIds=currentIds;
        if(createTokens)foreach(var m in db.members)if(string.IsNullOrEmpty(m.mobileToken)){m.mobileToken=Random(32);changed=true;}
        return changed;}
    void StartOnline(){
        System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
        if(db.online==null)db.online=new OnlineOptions();
        bool changed=false;
        // The tenant id and agent key are created together, and only once.
        if(db.online.tenantId==""){db.online.tenantId=Guid.NewGuid().ToString("N");db.online.agentKey=Random(32);changed=true;}
        if(IncludeAllOnlineMembers(false)||changed)Save();
        // The management poll saves the store too, so it starts only after this first save.
        StartOnlineManagement();
        if(db.online.enabled)Task.Run(()=>OnlineSync());
        // Syncs every second while online is enabled and licensed, holding gate during each sync.
        Task.Run(async()=>{while(!stop){try{lock(gate)if(db.online.enabled&&OnlineLicensed())OnlineSync();}catch{}
            await Task.Delay(1000);}});}
    object OnlineStatus(){
// Portal addresses are shown only while licensed, and are empty otherwise.
OnlineOptions o=db.online;bool licensed=OnlineLicensed();string portal=licensed?ClubPortalFromSlug(o.clubSlug):"";
        string athletePortal=portal==""?"":portal+"athletes/";
        // The staff address is admin.html on the club portal once the athlete URL is verified;
        // otherwise it is the service's login URL.
        string staffPortal=licensed?(o.verifiedAthleteUrl!=""?portal+"admin.html":o.loginUrl):"";
string studioUrl=StudioAssignmentUrl();
bool assigned=studioUrl!="";
// Lists enabled accounts that have at least one permission other than "add".
var staffProfiles=db.accounts.Where(a=>a.enabled&&AccountPermissions(a).Any(page=>page!="add")).Select(a=>new{name=a.name,access=OnlineStaffAccess(a)});
        return new{assignedUrl=studioUrl,assignmentChecked=o.studioLicenseDigest!="",assignmentError=o.studioError,assignmentExpires=assigned?o.studioExpires:"",enabled=o.enabled&&licensed,licensed=licensed,licenseExpires=o.licenseExpires,connected=o.connected&&licensed,url=o.url,
            loginUrl=o.loginUrl,clubPortalUrl=portal,athletePortalUrl=athletePortal,staffPortalUrl=staffPortal,tenantId=o.tenantId,lastSync=o.lastSync,lastContact=o.lastContact,error=o.lastError,adminName=o.adminName,hasAdminPassword=o.adminHash!="",allMembers=true,
            memberCount=db.members.Count,memberIds=db.members.Select(m=>m.id).ToArray(),managementEnabled=o.managementEnabled&&licensed,pushReady=o.pushReady,notifications=o.pushEnabled,staffConfigured=o.staffAccess!=null,staff=staffProfiles};}
    /// <summary>
    /// The plan name comes from the plan list, with fixed labels for the codes "30", "6m" and "1y".
    /// Points members get remaining and purchased counts and no end date, and time members get the
    /// reverse. Only the 30 newest visits are included. For example, a server at UTC+3 reports an
    /// offset of 180 minutes.
    /// </summary>
    object PortalAccount(Member m,bool includeGym=true){MembershipPlan p=db.plans.Find(x=>x.id==m.plan);int offsetMinutes=(int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;return new{utcOffsetMinutes=offsetMinutes,gym=includeGym?new{name=string.IsNullOrWhiteSpace(db.gym.name)?"BRARANIX GYM":db.gym.name,logo=db.gym.logo,address=db.gym.address,phone=db.gym.phone}:null,member=new{id=m.id,name=m.name,status=Status(m),plan=p!=null?p.name:m.plan=="30"?"30 days":m.plan=="6m"?"6 months":m.plan=="1y"?"1 year":"Custom expiry",start=m.start,end=m.isPoints?null:m.end,kind=m.isPoints?"points":"time",remaining=m.isPoints?(int?)m.pointsRemaining:null,purchased=m.isPoints?(int?)m.pointsGranted:null,testAccount=m.mobileTest},visits=db.visits.Where(v=>v.memberId==m.id).OrderByDescending(v=>v.time).Take(30).Select(v=>new{id=v.id,time=v.time,kind=v.kind,remaining=v.remaining,simulated=v.simulated}).ToArray(),notifications=new{enabled=db.online.pushEnabled,available=db.online.pushReady},serverTime=DateTimeOffset.Now.ToString("o")};}}

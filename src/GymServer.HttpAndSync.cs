/*
 * Runs the local HTTP loop of the gym server. Accept hands each TCP connection to Serve on a pool
 * task. Serve parses the request head by hand, checks the Host header, serves static dashboard
 * files and a few open GET endpoints, and only then accepts a POST with a bounded body, the
 * dashboard key and a matching Origin. All POST handling runs under the shared gate lock. Short
 * sessions live in memory, while remembered sign-ins are kept only as token digests in a file
 * encrypted for the current Windows user. The sync part sends members to door terminals and turns
 * a timed, per-user device-read preview into suspended draft members.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
partial class GymServer:IDisposable{
/// <summary>
/// Loops until stop is set, and serves each client on a pool task so a slow connection does not
/// block accepting. An accept exception ends the loop only when stop is set, which Dispose does
/// before stopping the listener; any other exception is ignored and accepting continues.
/// </summary>
void Accept(){while(!stop){try{TcpClient c=listener.AcceptTcpClient();Task.Run(()=>Serve(c));}catch{if(stop)return;}}}
    void Serve(TcpClient client){
        using(client){
            try{
                // The twenty-second read and write timeouts limit how long a silent client can
                // hold a task.
                client.ReceiveTimeout=20000;client.SendTimeout=20000;var s=client.GetStream();var bytes=new List<byte>();int last=0;
                // Reads the head one byte at a time, up to 16384 bytes. last holds the four most
                // recent bytes shifted together, and the loop stops once they equal the fixed
                // end-of-head value. If the stream ends first, the connection closes with no
                // reply.
                while(bytes.Count<16384){int b=s.ReadByte();if(b<0)return;bytes.Add((byte)b);last=(last<<8)|b;if(last==0x0D0A0D0A)break;}
                // Hitting the size limit without that value also drops the connection with no
                // reply.
                if(last!=0x0D0A0D0A)return;
                var head=Encoding.ASCII.GetString(bytes.ToArray());var lines=head.Split(new[]{"\r\n"},StringSplitOptions.None);var req=lines[0].Split(' ');
                // Only a three-part request line is accepted. Header names compare
                // case-insensitively, so a repeated name in any casing throws, and the outer catch
                // closes the connection silently. Lines with no colon, or starting with one, are
                // skipped.
                if(req.Length!=3)return;var h=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(var line in lines.Skip(1)){int i=line.IndexOf(':');if(i>0){if(h.ContainsKey(line.Substring(0,i)))throw new Exception("Duplicate header");h[line.Substring(0,i)]=line.Substring(i+1).Trim();}}
                string host;if(!h.TryGetValue("Host",out host)||(host!="127.0.0.1:"+Port&&host!="localhost:"+Port)){Reply(s,403,"application/json","{\"error\":\"Host rejected\"}");return;}
                // The query string is dropped, and routing uses only the path.
                var path=req[1].Split('?')[0];
                // Puts the key in the URL fragment, which the browser keeps on the client and does
                // not send back in requests.
                if(req[0]=="GET" && path=="/api/open"){Reply(s,302,"text/plain","Open dashboard","Location: /#key="+Key+"\r\n");return;}
                if(req[0]=="GET" && path=="/api/dashboard-key"){
                    string marker;
                    // The key is returned only when the reconnect marker header is present and
                    // equals 1.
                    if(!h.TryGetValue("X-Gym-Reconnect",out marker)||marker!="1"){Reply(s,403,"application/json","{\"error\":\"Open BRARANIX GYM from its Windows shortcut.\"}");return;}
                    Reply(s,200,"application/json",Json().Serialize(new{key=Key}));return;
                }
                // needsSetup is true only outside demo mode while no accounts exist; it tells the
                // dashboard to show first-admin setup.
                if(req[0]=="GET" && path=="/api/info"){Reply(s,200,"application/json",Json().Serialize(new{demo,needsSetup=!demo && db.accounts.Count==0,version=typeof(Program).Assembly.GetName().Version.ToString(3),application="BRARANIX GYM",profileGeneration=AccountProfileReplacement.Generation(folder),supportedAdapters=new[]{"hik-sdk","hik-isapi","akuvox"}}));return;}
                if(req[0]=="GET" && !path.StartsWith("/api/")){
                    // The path is unescaped and resolved to a full path, so /css/app.css becomes
                    // root\css\app.css. A path that climbs out of root, or that names root itself,
                    // fails the prefix test and gets 404.
                    string rel=path=="/"?"index.html":path.TrimStart('/');string file=Uri.UnescapeDataString(rel);string full=Path.GetFullPath(Path.Combine(root,file));
                    if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!File.Exists(full)){Reply(s,404,"text/plain","Not found");return;}
                    // Any extension not listed here is served as text/plain.
                    var ext=Path.GetExtension(full);string type=ext==".html"?"text/html; charset=utf-8":ext==".css"?"text/css":ext==".js"?"text/javascript":ext==".svg"?"image/svg+xml":ext==".png"?"image/png":ext==".mp3"?"audio/mpeg":ext==".ttf"?"font/ttf":"text/plain";
                    Reply(s,200,type,File.ReadAllBytes(full),"");return;
                }
                // Every other request must be a POST with a plain Content-Length from 2 bytes to 1
                // MiB. Chunked bodies are refused because the reader below handles only a known
                // length.
                if(req[0]!="POST" || h.ContainsKey("Transfer-Encoding") || !h.ContainsKey("Content-Length") || !int.TryParse(h["Content-Length"],out int length) || length<2 || length>1048576){Reply(s,400,"application/json","{\"error\":\"Invalid request\"}");return;}
                // Reads exactly length bytes; if the stream ends early, the connection is dropped.
                byte[] read=new byte[length];int got=0;while(got<length){int n=s.Read(read,got,length-got);if(n==0)return;got+=n;}
                string key; if(!h.TryGetValue("X-Gym-Key",out key) || !Equal(key,Key) || (h.TryGetValue("Origin",out string unsafeOrigin) && unsafeOrigin!="http://"+host)){Reply(s,403,"application/json","{\"error\":\"Open the dashboard from BRARANIX GYM on this PC.\"}");return;}
                // gate serialises all POST handling here and Dispose's vendor cleanup, so
                // sessions, lockout counts, previews and the database change one request at a
                // time.
                lock(gate){
                    try{
                    // Malformed JSON throws into the catch below, which turns the message into a
                    // 400 reply.
                    var input=Json().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(read));
                    h.TryGetValue("Cookie",out string cookie);var user=Current(cookie);
                    // While an account replacement waits for a restart, every POST is refused,
                    // sign-in included.
                    if(accountReplacementPending)throw new Exception("Close and reopen the app to finish creating your new account.");
                    // The start-fresh and recovery routes run before the signed-in check, so they
                    // receive a user that may be null.
                    if((path=="/api/start-fresh/send"||path=="/api/start-fresh")){Reply(s,200,"application/json; charset=utf-8",Json().Serialize(ReplaceLocalAccount(path,input)));return;}
                    if(path.StartsWith("/api/recovery/")){Reply(s,200,"application/json; charset=utf-8",Json().Serialize(GymRecoveryAction(path,input,user)));return;}
                    if(path=="/api/setup" || path=="/api/login") {
                        if(demo){Reply(s,200,"application/json","{}");return;}
                        // Only the user name is lowercased, so the name is case-insensitive and
                        // the password is not.
                        string name=S(input,"name").ToLowerInvariant(), pw=S(input,"password");
                        Account account;
                        // Setup works only while no account exists, and it always creates the user
                        // admin.
                        if(path=="/api/setup"){ if(db.accounts.Count>0)throw new Exception("Admin already exists.");if(pw!=S(input,"confirmation"))throw new Exception("Passwords do not match.");
                            account=PasswordAccount("admin",pw,"admin",true);db.accounts.Add(account);Log("admin","Create Admin","admin","");Save();}
                        else { Tuple<int,DateTime> f;failures.TryGetValue(name,out f);if(f!=null && f.Item1>=5 && f.Item2>DateTime.UtcNow)throw new Exception("Too many attempts. Wait five minutes.");
                            // An unknown name and a wrong password give the same message, and both
                            // count toward that name's lockout; a success clears the record.
                            account=db.accounts.Find(a=>a.name==name);if(account==null || !Equal(account.hash,Hash(pw,account.salt))){failures[name]=Tuple.Create(f!=null&&f.Item2>DateTime.UtcNow?f.Item1+1:1,DateTime.UtcNow.AddMinutes(5));throw new Exception("Incorrect username or password.");}failures.Remove(name); }
                        // remember applies only to login and only when the value is a JSON boolean
                        // true, so setup always gets a twelve-hour session.
                        bool remember=path=="/api/login" && input.ContainsKey("remember") && object.Equals(input["remember"],true);
                        // The Set-Cookie line returned by the session start travels in the reply's
                        // extra headers.
                        string response=StartGymStaffSession(account,cookie,remember);Reply(s,200,"application/json","{}",response);return;
                    }
                    // Every route below needs a signed-in user.
                    if(user==null){Reply(s,401,"application/json","{\"error\":\"Sign in to continue.\"}");return;}
                    // Sign-out ends every in-memory session and every remembered sign-in for this
                    // user name, in all browsers, then expires the cookie with Max-Age=0.
                    if(path=="/api/logout"){ForgetGymRememberedSignIns(user.name);foreach(var stale in sessions.Where(x=>x.Value.name==user.name).Select(x=>x.Key).ToArray())sessions.Remove(stale);Reply(s,200,"application/json","{}","Set-Cookie: gym_session=; Path=/; HttpOnly; SameSite=Strict; Max-Age=0\r\n");return;}
                    // All remaining routes go to Operation, and its result is serialised as the
                    // reply body.
                    Reply(s,200,"application/json; charset=utf-8",Json().Serialize(Operation(path,input,user)));
                    }catch(Exception e){Reply(s,400,"application/json; charset=utf-8",Json().Serialize(new{error=e.Message}));}
                }
            }catch{}
        }
    }
    static void Reply(NetworkStream s,int code,string type,string text,string extra=""){Reply(s,code,type,Encoding.UTF8.GetBytes(text),extra);}
    /// <summary>
    /// extra must be empty or whole header lines ending in CRLF, because it is inserted just before
    /// the blank line that ends the head.
    /// </summary>
    static void Reply(NetworkStream s,int code,string type,byte[] body,string extra){
        // Every reply forbids caching and content sniffing, and limits the page to same-origin
        // scripts, styles and connections, with data: images also allowed.
        string head="HTTP/1.1 "+code+" OK\r\nContent-Type: "+type+"\r\nContent-Length: "+body.Length+"\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nContent-Security-Policy: default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' data:; connect-src 'self'; frame-ancestors 'none'\r\n"+extra+"\r\n";
        byte[] headBytes=Encoding.ASCII.GetBytes(head);s.Write(headBytes,0,headBytes.Length);s.Write(body,0,body.Length);
    }
    string GymRememberedSignInFile{get{return Path.Combine(folder,"remembered-staff-sessions.bin");}}
    /// <summary>
    /// Returns the value of the first gym_session cookie, or empty when there is none, including
    /// for a null header.
    /// </summary>
    static string GymSessionCookie(string cookie){foreach(string v in (cookie??"").Split(';')){string c=v.Trim();if(c.StartsWith("gym_session=",StringComparison.Ordinal))return c.Substring(12);}return "";}
    /// <summary>
    /// Only exactly 64 lowercase hex characters count as a token; anything else is never digested
    /// or looked up.
    /// </summary>
    static bool IsGymSignInToken(string token){return token.Length==64 && Regex.IsMatch(token,"\\A[a-f0-9]{64}\\z");}
    static string GymSignInDigest(string value){using(var digest=SHA256.Create())return Convert.ToBase64String(digest.ComputeHash(Encoding.UTF8.GetBytes(value)));}
    /// <summary>
    /// The fingerprint changes whenever the salt, hash, role or rememberVersion changes. After a
    /// password change, role change or version bump, stored remembered sign-ins for that account
    /// stop matching.
    /// </summary>
    static string GymSignInCredential(Account account){return GymSignInDigest(Json().Serialize(new{salt=account.salt,hash=account.hash,role=account.role,rememberVersion=account.rememberVersion}));}
    List<GymRememberedSignIn> ReadGymRememberedSignIns(){
        // After the first read the list is cached; SaveGymRememberedSignIns replaces the cached
        // list.
        if(gymRememberedSignIns!=null)return gymRememberedSignIns;
        // A file over 128 KiB, one that cannot be read or decrypted for this Windows user, or one
        // holding invalid JSON gives an empty list. The decrypted bytes are cleared after parsing.
        try{FileInfo f=new FileInfo(GymRememberedSignInFile);if(f.Exists && f.Length<=128L*1024){byte[] stored=File.ReadAllBytes(f.FullName);byte[] json=ProtectedData.Unprotect(stored,GymRememberedSignInPurpose,DataProtectionScope.CurrentUser);try{gymRememberedSignIns=Json().Deserialize<List<GymRememberedSignIn>>(Encoding.UTF8.GetString(json));}finally{Array.Clear(json,0,json.Length);}}}catch(Exception){}
        if(gymRememberedSignIns==null)gymRememberedSignIns=new List<GymRememberedSignIn>();return gymRememberedSignIns;
    }
    void SaveGymRememberedSignIns(List<GymRememberedSignIn> next){
        // Writes to a uniquely named temp file and then swaps it in, so a failed write leaves the
        // old file whole. The cache changes only after the swap succeeds, and any leftover temp
        // file is deleted.
        string path=GymRememberedSignInFile;string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{byte[] json=Encoding.UTF8.GetBytes(Json().Serialize(next));byte[] protectedValue=ProtectedData.Protect(json,GymRememberedSignInPurpose,DataProtectionScope.CurrentUser);File.WriteAllBytes(tmp,protectedValue);if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);gymRememberedSignIns=next;}finally{if(File.Exists(tmp))File.Delete(tmp);}
    }
    Session FindGymRememberedSignIn(string token){
        // Only the SHA-256 digest of a token is stored, so the cookie value is hashed before
        // matching, and expired entries never match.
        if(!IsGymSignInToken(token))return null;string hash=GymSignInDigest(token);long now=DateTime.UtcNow.Ticks;GymRememberedSignIn found=ReadGymRememberedSignIns().Find(x=>x.tokenHash==hash && now<x.expiresUtcTicks);if(found==null)return null;
        // The account must still exist, and its current fingerprint must equal the stored one.
        Account account=db.accounts.Find(a=>a.name==found.name);if(account==null||found.credential==null||!Equal(found.credential,GymSignInCredential(account)))return null;
        // The rebuilt session keeps the stored expiry rather than starting a new period.
        return AccountSession(account,new DateTime(found.expiresUtcTicks,DateTimeKind.Utc));
    }
    string StartGymStaffSession(Account account,string previousCookie,bool remember){
        // Remembered cookies last GymRememberedSignInSeconds; all others last twelve hours (43200
        // seconds). The previous cookie's digest identifies the sign-in being replaced.
        string token=Random(32);int ageSeconds=remember?GymRememberedSignInSeconds:12*3600;DateTime expires=DateTime.UtcNow.AddSeconds(ageSeconds);string previousToken=GymSessionCookie(previousCookie);string previousHash=IsGymSignInToken(previousToken)?GymSignInDigest(previousToken):"";
        if(remember || previousHash.Length>0){
            List<GymRememberedSignIn> current=ReadGymRememberedSignIns();
            // The file is rewritten only when remembering, or when the old cookie belonged to a
            // remembered sign-in; replacing a plain session leaves the file untouched.
            if(remember || current.Any(x=>x.tokenHash==previousHash)){
                // The rewrite drops the replaced entry, expired entries and entries whose user no
                // longer has a staff role.
                List<GymRememberedSignIn> next=current.Where(x=>x.tokenHash!=previousHash && DateTime.UtcNow.Ticks<x.expiresUtcTicks && StaffRole(x.name)!="").ToList();
                // New entries are appended, so when the list goes over the limit the first and
                // oldest entry is removed.
                if(remember){next.Add(new GymRememberedSignIn{tokenHash=GymSignInDigest(token),name=account.name,credential=GymSignInCredential(account),expiresUtcTicks=expires.Ticks});if(next.Count>GymRememberedSignInLimit)next.RemoveAt(0);}
                SaveGymRememberedSignIns(next);
            }
        }
        // A remembered sign-in gets no in-memory session; later requests find it through the file
        // by token digest.
        if(!remember)sessions[token]=AccountSession(account,expires);
        return "Set-Cookie: gym_session="+token+"; Path=/; HttpOnly; SameSite=Strict; Max-Age="+ageSeconds+"\r\n";
    }
    /// <summary>
    /// Removes every remembered sign-in for the name, and writes the file only when something was
    /// removed.
    /// </summary>
    void ForgetGymRememberedSignIns(string name){
        List<GymRememberedSignIn> current=ReadGymRememberedSignIns();List<GymRememberedSignIn> next=current.Where(x=>x.name!=name).ToList();if(next.Count!=current.Count)SaveGymRememberedSignIns(next);
    }
    /// <summary>
    /// The status must hold a boolean under active; the cast throws otherwise.
    /// </summary>
    bool StudioLicenseAvailable(){return (bool)GymLicenseStatus()["active"];}
    void RequireStudioLicense(){if(!StudioLicenseAvailable())throw new Exception("Activate a valid license from BRARANIX License Studio on this computer to use the application.");}
    /// <summary>
    /// Round-trips the full state through JSON to get a plain dictionary, then empties the data
    /// lists, so an unlicensed dashboard gets the same shape with no records.
    /// </summary>
    object LockedStudioState(Session user){var value=Json().Deserialize<Dictionary<string,object>>(Json().Serialize(State(user)));
        foreach(string p in new[]{"members","devices","plans","history","receipts","syncDeliveries"})value[p]=new object[0];
        value["nextMemberId"]=null;value["online"]=null;value["mobile"]=null;value["memberPortalEnabled"]=false;
        return value;
    }

    /// <summary>
    /// A non-empty deviceIds list is used with duplicates removed. Otherwise the single deviceId is
    /// used, and a member with neither has no devices.
    /// </summary>
    static string[] MemberDevices(Member m) { return m.deviceIds!=null && m.deviceIds.Length>0 ? m.deviceIds.Distinct().ToArray() : (string.IsNullOrEmpty(m.deviceId) ? new string[0] : new[]{m.deviceId}); }
    /// <summary>
    /// Syncs the member to each device separately; a failure on one device is recorded and the loop
    /// moves on.
    /// </summary>
    object SyncAssignedDevices(Member member, Session u) {
        var results=new List<object>(); int accepted=0,failed=0,verified=0;
        foreach(string deviceId in MemberDevices(member)) { try {
            var r=Operation("/api/member/sync",new Dictionary<string,object>{{"id",member.id},{"deviceId",deviceId}},u) as SyncOutcome;
            // In demo mode nothing counts as accepted. A null outcome counts as accepted but
            // unverified.
            if(!demo)accepted++; if(r!=null && r.status=="verified")verified++;
            results.Add(new {deviceId=deviceId,status=demo?"demo-only":(r!=null?r.status:"accepted-unverified")});
        } catch(Exception e){ failed++; results.Add(new {deviceId=deviceId,status="failed-or-unknown",message=e.Message}); } }
        // The summary text is ranked: any failure wins first, then every device verified, then
        // connections merely accepted.
        member.sync = demo ? "Demo only" : (failed>0?"Partial or unknown · review per-device history":(verified>0&&verified==MemberDevices(member).Length?"Device data matched · access untested":"Connections accepted · devices unverified"));
        Log(u.name,"Sync assigned devices",member.id,accepted+" accepted; "+failed+" failed or unknown");Save();
        return new { message=demo ? "Demo only. No device contacted." : (accepted+" connections accepted; "+verified+" data matches; "+failed+" failed or unknown. Physical access remains untested."), results=results };
    }
    static bool ValidImport(ImportCandidate r){return r!=null&&Regex.IsMatch(r.id??"","^[0-9]{1,14}$")&&ValidMemberName(r.name??"")&&(r.card==""||Regex.IsMatch(r.card??"","^[0-9]{1,20}$"));}
    object SyncOperation(string path,Dictionary<string,object> b,Session u){
        // Every action here first passes the admin requirement.
        Require(u,"admin");
        if(path=="/api/sync/send"){
            Device d=FindDevice(S(b,"deviceId")); Member m=FindMember(S(b,"memberId"));
            // An imported draft must be reviewed and saved before any send; this check runs before
            // the demo and adapter checks.
            if(m.sync.StartsWith("Imported draft"))throw new Exception("Review and save this imported draft before sending it to any device.");
            if(demo)throw new Exception("Demo mode does not send members. Open the normal Windows host for live sync.");
            if(d.adapter=="pending"||d.adapter=="demo")throw new Exception("No working live driver is configured for this device. Nothing was sent.");
            // A null outcome is reported as accepted-unverified rather than as a failure.
            try{var delivered=Operation("/api/member/sync",new Dictionary<string,object>{{"id",m.id},{"deviceId",d.id}},u) as SyncOutcome;
                return delivered ?? new SyncOutcome{memberId=m.id,deviceId=d.id,status="accepted-unverified",message="Write accepted; device read-back was not confirmed."};
            }catch(Exception e){ Log(u.name,"Selected-device sync failed or unknown",m.id,d.name);Save();return new{memberId=m.id,deviceId=d.id,status="failed-or-unknown",message=e.Message}; }
        }
        if(path=="/api/sync/read") {
            if(demo)throw new Exception("Demo mode does not read device members. Use the normal Windows host.");
            var d=FindDevice(S(b,"deviceId")); if(!IsVendor(d))throw new Exception("Import is not available for this ZKTeco profile until its live read adapter is verified.");
            // Expired previews are purged first, and then at most ten live previews may exist at
            // once.
            foreach(var old in importPreviews.Where(x=>x.Value.expires<DateTime.UtcNow).Select(x=>x.Key).ToArray())importPreviews.Remove(old);
            if(importPreviews.Count>=10)throw new Exception("Too many active previews. Wait for an earlier preview to expire.");
            // A preview lasts fifteen minutes and belongs to the user who read it; this step
            // changes no local member.
            var rows=VendorSdk.ReadPeople(d); string token=Random(24);
            importPreviews[token]=new ImportPreview{user=u.name,device=d.id,rows=rows,expires=DateTime.UtcNow.AddMinutes(15)};
            Log(u.name,"Read device members for import preview",d.id,rows.Count+" records; no local member changes");Save();
            // exists marks IDs already in use, retired ones included; the import will skip them.
            return new {token=token,deviceId=d.id,rows=rows.Select(r=>new{id=r.id,name=r.name,card=r.card,start=r.start,end=r.end,exists=db.retiredMemberIds.Contains(r.id)||db.members.Any(m=>m.id==r.id),valid=ValidImport(r)})};
        }
        if(path=="/api/sync/import"){
            ImportPreview preview;string token=S(b,"token");
            // The token must exist, belong to the same user and not have expired.
            if(!importPreviews.TryGetValue(token,out preview)||preview.user!=u.name||preview.expires<DateTime.UtcNow)throw new Exception("Import preview expired. Read the device again.");
            string[] ids=A(b,"ids");
            if(ids.Length<1||ids.Length>500)throw new Exception("Select 1–500 preview records.");
            // confirm must be the text of a boolean true, in either casing.
            if(S(b,"confirm")!="True" && S(b,"confirm")!="true")throw new Exception("Confirm importing selected records as suspended drafts.");
            // An ID missing from the preview becomes a null row, which fails validation and
            // rejects the whole request. A duplicated ID is added once, because its second pass
            // finds the new member and is skipped.
            var selected=ids.Select(wanted=>preview.rows.FirstOrDefault(r=>r.id==wanted)).ToArray();
            if(selected.Any(r=>!ValidImport(r)))throw new Exception("Select valid member records from this preview.");
            int imported=0,skipped=0;
            foreach(var r in selected){
                bool exists=db.retiredMemberIds.Contains(r.id)||db.members.Any(m=>m.id==r.id);if(exists){skipped++;continue;}
                // A draft gets a 30-day term in local time starting now; the device's own dates
                // are kept only in the notes.
                DateTime now=DateTime.Now;DateTime expires=now.AddDays(30);
                // Drafts are suspended and linked to the device they were read from. They get the
                // card method only when a card number came with them.
                db.members.Add(new Member{id=r.id,name=r.name,card=r.card,start=Stamp(now),end=Stamp(expires),plan="30",deviceId=preview.device,
                    suspended=true,methods=r.card!=""?new[]{"card"}:new string[0],sync="Imported draft · not sent",
                    notes="Imported as a suspended draft. Review identification and membership dates before activation. Device dates: "+r.start+" / "+r.end});imported++;
            }
            Log(u.name,"Import device members as drafts",preview.device,imported+" added; "+skipped+" existing IDs skipped; no payments or biometric data imported");Save();
            // The preview is removed after a successful import, so the same token cannot import
            // again.
            importPreviews.Remove(token);return new{added=imported,skipped=skipped,message="Imported as suspended drafts. Review dates and identification before activation. Existing members were not changed."};
        }
        throw new Exception("Unknown synchronization action.");
    }
    /// <summary>
    /// A missing doorNames value, or one that is not a list, gives an empty array; each entry is
    /// converted to text and trimmed.
    /// </summary>
    static string[] DoorNames(Dictionary<string,object> b){object value;if(!b.TryGetValue("doorNames",out value))return new string[0];var source=value as System.Collections.IEnumerable;return source==null?new string[0]:source.Cast<object>().Select(x=>Convert.ToString(x).Trim()).ToArray();}
    static bool IsVendor(Device d) { return new[]{"dahua-sdk","hik-sdk","hik-isapi","akuvox"}.Contains(d.adapter); }
    static bool SupportsMethod(Device d,string method){return !new DeviceCapabilities{d=d}.IsMissing(method);}
    string StaffRole(string name){Account a=db.accounts.Find(new EnabledAccountByName{name=name}.Matches);return a==null?"":a.role;}
    /// <summary>
    /// stop is set before the listener stops, so the accept loop exits instead of continuing.
    /// Vendor cleanup waits for gate, so it never runs in the middle of a POST.
    /// </summary>
    public void Dispose(){stop=true;if(gymUpdater!=null)gymUpdater.Dispose();listener.Stop();if(mobileListener!=null)mobileListener.Stop();lock(gate)VendorSdk.Cleanup();}
}

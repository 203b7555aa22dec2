/*
 * Links the club to the hosted service and manages membership plans and visit balances.
 * OnlineRequest is the single network path: it checks the licence gate and the fixed address, then
 * posts JSON and turns failures into readable errors. OnlineSync builds a snapshot of members and
 * staff under the shared `gate` lock, sends it outside the lock, and records the result. The
 * staff-access helpers turn the stored per-account selection into effective page lists for that
 * snapshot. The plan and visit handlers change `db` only after all checks pass, then call Log and
 * Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

partial class GymServer : IDisposable {
    Dictionary<string,object> OnlineRequest(string action,object body){
        // Every action except the licence check and the disable notice needs a valid online
        // licence first.
        if(action != "license-check" && action != "disable")RequireOnlineLicense();
        string address=db.online.url;
        Uri parsedAddress;
        // The configured URL must match one exact string. Otherwise the request fails before the
        // override or any network call.
        if(!Uri.TryCreate(address,UriKind.Absolute,out parsedAddress) || address!="https://gym-service.example")throw new Exception("Use the assigned HTTPS address gym-service.example.");
        // When an override delegate is set, it answers in place of HTTP, after the licence and
        // address checks.
        if(OnlineRequestOverride!=null)return OnlineRequestOverride(action,body);
        // Redirects, the proxy and slow responses are refused: both timeouts are 12 seconds. The
        // agent key goes as a bearer token.
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create(address+"/api.php?action="+action);request.Method="POST";request.AllowAutoRedirect=false;request.Timeout=12000;request.ReadWriteTimeout=12000;request.Proxy=null;request.ContentType="application/json";request.Headers["Authorization"]="Bearer "+db.online.agentKey;
        // HttpWebRequest throws WebException for error statuses, so this status check only catches
        // non-200 responses that still arrive, such as an unfollowed redirect. Even a 200 reply
        // counts as failure unless its JSON has a true "ok".
        byte[] bytes=Encoding.UTF8.GetBytes(Json().Serialize(body));request.ContentLength=bytes.Length;try{using(var s=request.GetRequestStream())s.Write(bytes,0,bytes.Length);using(var response=(HttpWebResponse)request.GetResponse())using(var reader=new StreamReader(response.GetResponseStream())){if(response.StatusCode!=HttpStatusCode.OK)throw new Exception("Online service did not accept the request.");var parsed=Json().Deserialize<Dictionary<string,object>>(reader.ReadToEnd());if(parsed==null||!parsed.ContainsKey("ok")||!Convert.ToBoolean(parsed["ok"]))throw new Exception("Online service confirmation is missing.");return parsed;}}
        catch(WebException webEx){HttpWebResponse webResponse=webEx.Response as HttpWebResponse;try{if(webResponse!=null&&(webResponse.StatusCode==HttpStatusCode.Forbidden||webResponse.StatusCode==HttpStatusCode.Unauthorized)){db.online.licenseAllowed=false;db.online.connected=false;db.online.licenseChecked="";if(action=="license-check"){string message="";try{using(var reader=new StreamReader(webResponse.GetResponseStream()))message=S(Json().Deserialize<Dictionary<string,object>>(reader.ReadToEnd()),"error");}catch{}switch(message){case "This GYM license has no active online address.":throw new InvalidOperationException("This GYM license has no active online address in BRARANIX License Studio.");case "This online license belongs to another installation.":throw new InvalidOperationException(message);case "Online license storage is unavailable.":throw new InvalidOperationException(message);}}throw new InvalidOperationException("The BRARANIX online service rejected this installation. Check the online license in BRARANIX License Studio.");}switch(webEx.Status){case WebExceptionStatus.NameResolutionFailure:throw new InvalidOperationException("The address gym-service.example could not be resolved. Check the internet connection or the service DNS.");case WebExceptionStatus.TrustFailure:case WebExceptionStatus.SecureChannelFailure:throw new InvalidOperationException("The secure connection to gym-service.example could not be verified.");case WebExceptionStatus.Timeout:throw new InvalidOperationException("The BRARANIX online service did not respond in time.");default:throw new InvalidOperationException("The BRARANIX online service is unavailable. Local access remains available.");}}finally{if(webResponse!=null)webResponse.Dispose();}}
    }
    /// <summary>
    /// Wait(0) does not block. If another sync holds the gate, this call returns at once, so
    /// overlapping syncs are dropped rather than queued. The finally below always releases the
    /// gate, including on the early return when online is disabled.
    /// </summary>
    void OnlineSync(){if(!onlineSyncGate.Wait(0))return;try{
        object data;Dictionary<string,string> synced;
        // The revision is raised and saved before sending, so it advances even when the request
        // later fails.
        lock(gate){if(!db.online.enabled)return;RequireOnlineLicense();if(!(bool)GymLicenseStatus()["active"])throw new Exception("BRARANIX GYM license is not active.");IncludeAllOnlineMembers(true);db.online.revision++;
        // `synced` records each member's token digest as it was sent. It is stored only after the
        // service accepts the sync. The management state uses a one-minute admin session built
        // just for this snapshot.
        synced=db.members.ToDictionary(m=>m.id,m=>TokenDigest(m.mobileToken));Save();data=new{tenantId=db.online.tenantId,revision=db.online.revision,enabled=true,gym=db.gym,managementState=(db.online.staffAccess!=null||db.online.managementEnabled)?State(new Session{name=db.online.adminName,role="admin",expires=DateTime.UtcNow.AddMinutes(1)}):null,admin=db.online.adminHash==""?null:new{name=db.online.adminName,salt=db.online.adminSalt,hash=db.online.adminHash},staff=OnlineStaffSnapshot(),accounts=db.members.Select(m=>new{memberId=m.id,tokenHash=TokenDigest(m.mobileToken),account=PortalAccount(m,false)}).ToArray()};
        // Serializing and deserializing turns the anonymous objects into plain dictionaries and
        // values while still under the lock. The request below then sends a detached copy, and the
        // network wait happens without holding `gate`.
        data=Json().DeserializeObject(Json().Serialize(data));}
        OnlineRequest("sync",data);
        lock(gate){db.online.syncedTokens=synced;db.online.connected=true;db.online.lastSync=DateTimeOffset.Now.ToString("o");db.online.lastContact=db.online.lastSync;db.online.lastError="";Save();}
        // Fire-and-forget: the push flags are updated only if "notify" succeeds, and any failure
        // is ignored.
        Task.Run(()=>{try{var response=OnlineRequest("notify",new{tenantId=db.online.tenantId});lock(gate){db.online.pushReady=response.ContainsKey("pushReady")&&Convert.ToBoolean(response["pushReady"]);db.online.pushEnabled=response.ContainsKey("enabled")&&Convert.ToBoolean(response["enabled"]);Save();}}catch{}});
    }catch(Exception ex){lock(gate){db.online.lastError=ex.Message;Save();}}finally{onlineSyncGate.Release();}}
    object OnlineOperation(string path,Dictionary<string,object> b,Session u){
        Require(u,"admin");
        // Requires a "users" list, checked before A is called. With online enabled, the service
        // must confirm staff-access support before anything is stored. A fresh managementEpoch is
        // generated, so any comparison against the previous value stops matching.
        if(path=="/api/online/staff"){if(!b.ContainsKey("users")||!(b["users"] is System.Collections.IList))throw new Exception("Select online accounts.");Dictionary<string,string> selected=SelectOnlineStaff(A(b,"users"));if(db.online.enabled){RequireOnlineLicense();CheckOnlineStaffService();}db.online.staffAccess=selected;db.online.managementEnabled=selected.Count>0;managementEpoch=Guid.NewGuid().ToString("N");Log(u.name,"Save online accounts","",selected.Count+" selected");Save();if(db.online.enabled)Task.Run(OnlineSync);return OnlineStatus();}
        if(path=="/api/online/assignment"){RefreshStudioAssignment();return OnlineStatus();}
        // Only InvalidOperationException, the mapped network and licence errors, is recorded as a
        // failed check. Other exceptions skip the Save and propagate.
        if(path=="/api/online/check"){RefreshStudioAssignment();try{OnlineRequest("ping",new{tenantId=db.online.tenantId});db.online.connected=true;db.online.lastContact=DateTimeOffset.Now.ToString("o");db.online.lastError="";}catch(InvalidOperationException ex){db.online.connected=false;db.online.lastError=ex.Message;}Save();return OnlineStatus();}
        // A licence is required for every remaining path except status, and except save or
        // management requests that set "enabled" to something other than "true". Switching off
        // works without a licence.
        if(path!="/api/online/status"&&(path!="/api/online/save"&&path!="/api/online/management"||S(b,"enabled")=="true"))RequireOnlineLicense();
        if(path=="/api/online/management"){
            db.online.managementEnabled=S(b,"enabled")=="true";
            managementEpoch=Guid.NewGuid().ToString("N");
            Log(u.name,"Online management","",db.online.managementEnabled?"Enabled":"Disabled");
            Save();
            return OnlineStatus();
        }
        if(path=="/api/online/status")return OnlineStatus();
        // The provisioning file carries only a digest of the agent key, never the key itself. It
        // falls back to a default gym name when none is set.
        if(path=="/api/online/provision"){var o=db.online;return new{fileName="provision-"+o.tenantId+".json",content=Json().Serialize(new{tenantId=o.tenantId,agentHash=TokenDigest(o.agentKey),name=string.IsNullOrWhiteSpace(db.gym.name)?"BRARANIX GYM":db.gym.name}),message="Install this club provisioning file in the server's private provision directory. It contains no device password or member records."};}
        if(path=="/api/online/save"){
            bool enable=S(b,"enabled")=="true";
            // A null staff map means single-admin mode, where the online login uses adminName,
            // adminSalt and adminHash.
            Dictionary<string,string> staff=b.ContainsKey("staffAccess")?ReadOnlineStaffAccess(b["staffAccess"]):db.online.staffAccess;
            // Names are trimmed and lower-cased before comparison and storage.
            string newName=b.ContainsKey("adminName")?S(b,"adminName").Trim().ToLowerInvariant():db.online.adminName;
            string newPassword=S(b,"adminPassword");
            Account newAccount=null;
            // In single-admin mode, a password creates new credentials, while renaming without a
            // password is rejected.
            if(staff==null){
                if(newPassword!="")newAccount=PasswordAccount(newName,newPassword,"admin",true);
                else if(newName!=db.online.adminName)throw new Exception("Enter a password when setting a new online username.");
            }
            if(enable){
                // When enabling with no staff map, no new password and no stored admin hash, an
                // empty staff map is used, so staff mode starts with nobody selected.
                if(staff==null&&newAccount==null&&db.online.adminHash=="")staff=new Dictionary<string,string>();
                // These checks run before any setting changes, so a failed ping leaves the stored
                // settings as they were.
                if(staff!=null)CheckOnlineStaffService();else OnlineRequest("ping",new{tenantId=db.online.tenantId});
            }
            if(!enable&&db.online.enabled){
                // Going from enabled to disabled raises and saves the revision, then sends a
                // best-effort disable notice whose failure is ignored.
                db.online.revision++;Save();
                try{OnlineRequest("disable",new{tenantId=db.online.tenantId,revision=db.online.revision});}catch{}
            }
            if(newAccount!=null){db.online.adminName=newAccount.name;db.online.adminSalt=newAccount.salt;db.online.adminHash=newAccount.hash;}
            if(staff!=null){db.online.staffAccess=staff;db.online.managementEnabled=staff.Count>0;managementEpoch=Guid.NewGuid().ToString("N");}
            // `connected` is set from the switch itself, not from a confirmed sync. The background
            // sync below fills in lastSync.
            db.online.enabled=enable;IncludeAllOnlineMembers(false);db.online.connected=enable;if(enable)db.online.lastContact=DateTimeOffset.Now.ToString("o");db.online.lastError="";Log(u.name,"Online settings",db.online.tenantId,enable?"Enabled for all "+db.members.Count+" members; new members are included automatically":"Disabled; no online device commands");Save();
            if(enable)Task.Run(OnlineSync);
            return OnlineStatus();
        }
        // Only queues the sync. Failures show later in lastError through OnlineSync, not in this
        // response.
        if(path=="/api/online/sync"){if(!db.online.enabled)throw new Exception("Enable Online first.");Task.Run(OnlineSync);return new{message="Online synchronization queued. Check last successful sync for confirmation."};}
        throw new Exception("Unknown online operation.");
    }
    void CheckOnlineStaffService(){
        Dictionary<string,object> response=OnlineRequest("ping",new{tenantId=db.online.tenantId});
        object supported;
        // Support counts only when the reply holds the boolean true; a string "true" fails Equals.
        if(!response.TryGetValue("staffAccess",out supported)||!Equals(supported,true))throw new Exception("The online service must be updated before staff access can be enabled.");
    }
    string OnlineStaffAccess(Account account){
        string selected;
        // Returns an empty string when the account is missing, disabled, not selected, or when
        // staff mode is off.
        if(account==null||!account.enabled||db.online.staffAccess==null||!db.online.staffAccess.TryGetValue(account.name,out selected))return "";
        if(selected=="full"&&account.role=="admin")return selected;
        // "pages" gives an admin "full"; any other account gets all its current permissions except
        // "add".
        if(selected=="pages")return account.role=="admin"?"full":string.Join(",",AccountPermissions(account).Where(page=>page!="add").ToArray());
        if(selected=="finance")selected="accounting";
        // Other selections are narrowed to the account's current permissions. For example, stored
        // "members,accounting" with permissions {members, add} yields "members". "full" on a
        // non-admin is narrowed the same way.
        return string.Join(",",selected.Split(',').Intersect(AccountPermissions(account)).ToArray());
    }
    Dictionary<string,string> SelectOnlineStaff(string[] names){
        // The limit is checked before duplicates are removed, so repeated names count toward 100.
        if(names.Length>100)throw new Exception("Choose up to 100 online accounts.");
        var result=new Dictionary<string,string>();
        foreach(string name in names.Distinct(StringComparer.Ordinal)){
            Account account=db.accounts.Find(a=>a.name==name);
            // Every account must exist and have at least one page other than "add"; one bad name
            // rejects the whole selection.
            if(account==null||!AccountPermissions(account).Any(page=>page!="add"))throw new Exception("An account has no pages available online.");
            string access=OnlineStaffAccess(account);
            // An account whose stored selection is still effective keeps it; all others default to
            // "pages". When the map is null, OnlineStaffAccess returns an empty string first, so
            // TryGetValue is never reached.
            result.Add(name,access!=""&&db.online.staffAccess.TryGetValue(name,out access)?access:"pages");
        }
        return result;
    }
    Dictionary<string,string> ReadOnlineStaffAccess(object raw){
        var values=raw as Dictionary<string,object>;
        if(values==null||values.Count>100)throw new Exception("Choose up to 100 online accounts.");
        var result=new Dictionary<string,string>();
        foreach(var entry in values){
            Account account=db.accounts.Find(a=>a.name==entry.Key);
            string access=entry.Value as string??"";
            if(access=="finance")access="accounting";
            string[] selected=access.Split(',');
            // A selection passes if it is "full" on an admin, or if every comma-separated part is
            // a known page. The string is stored as given; narrowing to real permissions happens
            // later in OnlineStaffAccess.
            if(account==null||(access!="full"||account.role!="admin")&&!selected.All(page=>GymPagePermissions.Pages.Contains(page)))throw new Exception("An account does not have the selected online permission.");
            result.Add(account.name,access);
        }
        return result;
    }
    object OnlineStaffSnapshot(){
        if(db.online.staffAccess==null)return null;
        // Returns null when staff mode is off. Each account sends a digest of its prefixed stored
        // hash rather than the hash, and accounts with no effective access are left out.
        return db.accounts.Select(a=>new{name=a.name,salt=a.salt,verifier=TokenDigest("BRARANIX GYM online staff:"+a.hash),access=OnlineStaffAccess(a),pages=OnlineStaffPages(a)}).Where(a=>a.access!="").ToArray();
    }
    string[] OnlineStaffPages(Account account){
        string[] allowed=AccountPermissions(account);
        string access=OnlineStaffAccess(account);
        // "full" maps to every known page; otherwise the effective list is filtered once more by
        // the account's permissions.
        return access=="full"?GymPagePermissions.Pages.ToArray():access.Split(',').Where(page=>allowed.Contains(page)).ToArray();
    }
    MembershipPlan CheckMemberPlan(string id,Member old,Session u){
        MembershipPlan selected=db.plans.Find(p=>p.id==id);
        // Accepts any stored plan id or one of the four built-in ids. Built-in ids return null.
        if(selected==null&&!new[]{"30","6m","1y","custom"}.Contains(id))throw new Exception("Select a valid membership plan.");
        // A disabled or archived plan may be kept by a member already on it, but not newly
        // assigned.
        if(selected!=null&&(!selected.enabled||selected.archived)&&!(old!=null&&old.plan==id))throw new Exception("This plan is disabled for new assignments.");
        // Non-admins may only use the default plan for a new member, or keep an existing member's
        // current plan.
        if(u.role!="admin"&&(old==null?id!=db.defaultPlan:id!=old.plan))throw new Exception("Only Admin can select or change a member plan.");
        return selected;
    }
    void ApplyPointPlan(Member member,MembershipPlan plan,bool changed){
        // Balances are reset only when the plan actually changed.
        if(!changed)return;
        member.isPoints=plan!=null&&plan.unit=="visits";
        // A visits plan grants its duration as visits: a 12-visit plan sets granted and remaining
        // to 12. Time plans set both to 0 and leave `end` alone.
        member.pointsGranted=member.isPoints?plan.duration:0;
        member.pointsRemaining=member.isPoints?plan.duration:0;
        // Visit members get a fixed end stamp; Status checks their balance instead of `end`.
        if(member.isPoints)member.end="2037-12-31T23:59";
    }
    object PointOperation(string path,Dictionary<string,object> b,Session u){
        Require(u,"admin");
        if(path=="/api/plan/delete")return DeletePlan(S(b,"id"),u);
        if(path=="/api/plan/save"){
            string id=S(b,"id"),name=S(b,"name").Trim(),unit=S(b,"unit");decimal amount=0;
            if(name.Length<1||name.Length>60)throw new Exception("Enter a plan name up to 60 characters.");
            // Upper limits per unit: visits 100000, days 3650, months 120, years 10.
            if(!(int.TryParse(S(b,"duration"),out int duration)&&duration>=1&&new[]{"days","months","years","visits"}.Contains(unit)&&duration<=(unit=="visits"?100000:unit=="days"?3650:unit=="months"?120:10)))throw new Exception("Choose a valid plan duration or visit count.");
            // Price is optional and defaults to 0. Only digits and a decimal point are accepted,
            // using the invariant culture, so "-5" and "1,000" are rejected.
            if(S(b,"price")!=""&&(!decimal.TryParse(S(b,"price"),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out amount)||amount<0||amount>999999999))throw new Exception("Enter a valid price.");
            string currency=S(b,"currency");if(currency!="IQD"&&currency!="USD")throw new Exception("Choose IQD or USD.");
            MembershipPlan plan=id==""?null:db.plans.Find(p=>p.id==id);
            if(id!=""&&plan==null)throw new Exception("Plan not found.");
            // The duplicate-name check is case-insensitive and also includes archived plans.
            if(db.plans.Any(p=>p.name.Equals(name,StringComparison.OrdinalIgnoreCase)&&p.id!=id))throw new Exception("A plan with this name already exists.");
            // The 100-plan limit counts only non-archived plans. New ids are random, prefixed
            // "plan-".
            if(plan==null){if(db.plans.Count(p=>!p.archived)>=100)throw new Exception("Up to 100 additional plans are supported.");plan=new MembershipPlan{id="plan-"+Guid.NewGuid().ToString("N")};db.plans.Add(plan);}
            // A plan is enabled unless "enabled" is exactly "false". Members already on the plan
            // keep their balances.
            plan.name=name;plan.unit=unit;plan.duration=duration;plan.price=amount;plan.currency=currency;plan.enabled=S(b,"enabled")!="false";
            Log(u.name,"Save membership plan",plan.id,name+" / "+duration+" "+unit+"; existing member balances unchanged");Save();
            return new{message="Plan saved. Existing member balances were not changed.",plan=plan};
        }
        if(path=="/api/points/adjust"){
            Member m=FindMember(S(b,"memberId"));if(!m.isPoints)throw new Exception("This member has a time-based plan.");
            // The cast to long keeps Math.Abs from overflowing on int.MinValue, and the Abs check
            // runs before the additions. Example: remaining 5 with delta -7 gives -2, which is
            // rejected.
            string reason=S(b,"reason").Trim();if(!(int.TryParse(S(b,"delta"),out int delta)&&delta!=0&&Math.Abs((long)delta)<=100000&&m.pointsRemaining+delta>=0&&m.pointsRemaining+delta<=100000))throw new Exception("Choose an adjustment that keeps the balance between 0 and 100000.");
            if(reason.Length<3||reason.Length>200)throw new Exception("Enter the reason for changing the balance.");
            // Each adjustment adds a visit record with the new balance, and the log keeps the old
            // value, the new value and the reason.
            int old=m.pointsRemaining;m.pointsRemaining+=delta;db.visits.Add(new VisitRecord{memberId=m.id,kind="adjustment",remaining=m.pointsRemaining});Log(u.name,"Adjust visit balance",m.id,old+" -> "+m.pointsRemaining+" / "+reason);Save();
            return new{message="Visit balance updated and reason recorded.",remaining=m.pointsRemaining};
        }
        if(path=="/api/points/test-entry"){
            // Only a mobile test member on a visits plan with no assigned devices can be
            // simulated.
            Member m=FindMember(S(b,"memberId"));string eventId=S(b,"eventId"),kind=S(b,"kind");if(!m.mobileTest||!m.isPoints||MemberDevices(m).Length>0)throw new Exception("Simulation is limited to the local mobile test account without assigned devices.");
            if(eventId.Length<8||eventId.Length>80||!new[]{"entry","exit","denied"}.Contains(kind))throw new Exception("Invalid simulated event.");
            var old=db.visits.FirstOrDefault(v=>v.eventId==eventId);
            // A repeated eventId returns the current balance unchanged, so a retried simulation
            // never deducts twice.
            if(old!=null)return new{message="Duplicate event ignored.",remaining=m.pointsRemaining,duplicate=true};
            // Exit and denied events are not stored, so only entry events count toward duplicate
            // detection.
            if(kind!="entry")return new{message="Exit or denied event: balance unchanged.",remaining=m.pointsRemaining,duplicate=false};
            if(m.suspended||m.pointsRemaining<1)throw new Exception("No remaining visits or membership suspended. Test entry denied.");
            // Deducts one visit and stores a record flagged as simulated, with device
            // "mobile-test".
            m.pointsRemaining--;db.visits.Add(new VisitRecord{eventId=eventId,memberId=m.id,deviceId="mobile-test",remaining=m.pointsRemaining,simulated=true});Log(u.name,"Simulated entry",m.id,"Test balance: "+m.pointsRemaining+"; no physical access command");Save();return new{message="Simulated entry recorded. No physical door opened.",remaining=m.pointsRemaining,duplicate=false};
        }
        throw new Exception("Unknown point operation.");
    }
    object DeletePlan(string id,Session user){
        var plan=db.plans.Find(p=>p.id==id);if(plan==null)throw new Exception("Custom membership plan not found.");
        bool used=db.members.Any(m=>m.plan==id);
        // A plan that members still use is archived and disabled so their reference stays valid;
        // an unused plan is removed outright.
        if(used){plan.archived=true;plan.enabled=false;}else db.plans.Remove(plan);
        // If the deleted plan was the default, the default falls back to the built-in "30" plan.
        if(db.defaultPlan==id)db.defaultPlan="30";
        Log(user.name,"Delete membership plan",id,plan.name);Save();return new{ok=true};
    }
    public static JavaScriptSerializer Json(){
        // Each call returns a new serializer with a raised length limit.
        return new JavaScriptSerializer{MaxJsonLength=8388608};
    }
    static string AsciiCardDigits(string value){
        // Converts Arabic-Indic (U+0660–0669) and Extended Arabic-Indic (U+06F0–06F9) digits to
        // ASCII, for example '٣' to '3'. All other characters pass through unchanged.
        return new string(value.Select(c=>c>=0x6F0&&c<=0x6F9?(char)('0'+c-0x6F0):c>=0x660&&c<=0x669?(char)('0'+c-0x660):c).ToArray());
    }
    /// <summary>
    /// Produces 2n lowercase hex characters from n cryptographically random bytes.
    /// </summary>
    static string Random(int n){byte[] b=new byte[n];using(var r=RandomNumberGenerator.Create())r.GetBytes(b);return BitConverter.ToString(b).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Missing keys and null values both give an empty string. Values are converted with the
    /// invariant culture.
    /// </summary>
    static string S(Dictionary<string,object> b,string k){return b.ContainsKey(k)?Convert.ToString(b[k],CultureInfo.InvariantCulture):"";}
    static string[] A(Dictionary<string,object> b,string k){
        if(!b.ContainsKey(k))return new string[0];
        var values=b[k] as System.Collections.IEnumerable;
        // Missing or non-enumerable values give an empty array. Items become strings and
        // duplicates are removed.
        return values==null?new string[0]:values.Cast<object>().Select(v=>Convert.ToString(v)).Distinct().ToArray();
    }
    /// <summary>
    /// Accepts only the exact minute-precision format and throws a user-facing error otherwise;
    /// Stamp writes the same format.
    /// </summary>
    internal static DateTime Date(string s){DateTime d;if(!DateTime.TryParseExact(s,"yyyy-MM-ddTHH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out d))throw new Exception("Enter a valid local date and time.");return d;}
    static string Stamp(DateTime d){return d.ToString("yyyy-MM-ddTHH:mm",CultureInfo.InvariantCulture);}
    /// <summary>
    /// The name must start with a letter. After that it may hold letters, combining marks, spaces,
    /// periods, apostrophes, hyphens and zero-width non-joiners, up to 63 characters in all.
    /// </summary>
    public static bool ValidMemberName(string name){return !string.IsNullOrWhiteSpace(name)&&name.Length<=63&&System.Text.RegularExpressions.Regex.IsMatch(name,@"^[\p{L}][\p{L}\p{M} .'’\-\u200C]{0,62}$");}
    /// <summary>
    /// Precedence: suspended, then not yet started, then balance for visit plans or end time for
    /// time plans. A badly stored stamp makes Date throw.
    /// </summary>
    static string Status(Member m){return m.suspended?"Suspended":DateTime.Now<Date(m.start)?"Upcoming":m.isPoints?(m.pointsRemaining>0?"Active":"Expired"):(DateTime.Now>=Date(m.end)?"Expired":"Active");}
}

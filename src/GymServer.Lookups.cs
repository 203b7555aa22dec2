/*
 * Small holder classes each keep the values a query needs and expose predicate or projection
 * methods that GymServer passes into LINQ calls over accounts, sessions, remembered sign-ins,
 * plans, members, visits, import rows and devices. Several holders point at another holder, so
 * later lookups share earlier request data. Two async loops run until the shared stop flag is set
 * and read online settings under the gate lock before acting. Mobile connection work gives back
 * its mobileSlots slot when serving ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

internal partial class GymServer : IDisposable {
    private sealed class TargetAccountLookup { public Account target; public bool MatchesTarget(string x) => x.Equals(target.name, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Ordinal comparison, so path selection is exact and case-sensitive.
    /// </summary>
    sealed class SelectedPathFilter { public string[] selected; public bool IsSelected(string p) => selected.Contains(p, StringComparer.Ordinal); }
    /// <summary>
    /// The two methods use different fields, so requested and name must each be set before the
    /// matching method is called; both compare ignoring case.
    /// </summary>
    sealed class AccountNameLookup { public string requested; public string name; public bool MatchesRequested(Account a) => a.name.Equals(requested, StringComparison.OrdinalIgnoreCase); public bool MatchesSessionName(KeyValuePair<string, Session> p) => p.Value.name.Equals(name, StringComparison.OrdinalIgnoreCase); }
    sealed class MobileClientWork {
        public TcpClient client; public GymServer server;
        /// <summary>
        /// The finally block returns the slot even when ServeMobile throws, so the caller must take
        /// a slot before Run, or the count would only grow.
        /// </summary>
        public void Run () { try { server.ServeMobile(client); } finally { server.mobileSlots.Release(); } }
    }
    /// <summary>
    /// A member with a null or empty stored token never matches, whatever token is requested.
    /// </summary>
    sealed class MobileTokenLookup { public string token; public bool Matches (Member x) => !string.IsNullOrEmpty (x.mobileToken) && Equal (x.mobileToken, token); }
    /// <summary>
    /// The three flags are read together under gate so one pass sees a consistent setting, and stop
    /// is checked again after the 1.5-second delay so a shutdown during the wait skips the poll.
    /// Any exception from ManagementPoll is swallowed and the loop goes on to its next pass.
    /// </summary>
    async Task ManagementPollingLoop () {
        while (!stop) {
            await Task.Delay (1500);
            if (stop) break;
            bool enabled;
            lock (gate) enabled = db.online.enabled && OnlineLicensed() && db.online.managementEnabled;
            if (!enabled) continue;
            try { ManagementPoll (); } catch {}
        }
    }
    /// <summary>
    /// Exact, case-sensitive name match, unlike the case-insensitive AccountNameLookup.
    /// </summary>
    sealed class AccountByName { public string name; public bool Matches (Account a) => a.name == name; }
    /// <summary>
    /// Checks whether the stored path begins with the given candidate, not the other way round.
    /// </summary>
    sealed class PathPrefixMatch { public string path; public bool HasPrefix (string p) => path.StartsWith (p, StringComparison.Ordinal); }
    /// <summary>
    /// Runs every 30 seconds and checks only the enabled flag, with no licence or management check.
    /// </summary>
    async Task OnlineSyncLoop () { while(!stop){ await Task.Delay(30000); if(stop)break; bool enabled; lock(gate)enabled=db.online.enabled; if(enabled)OnlineSync(); } }
    sealed class MemberLookups { public Member m; public bool IsMemberPlan(MembershipPlan p)=>p.id==m.plan; public bool IsMemberVisit(VisitRecord v)=>v.memberId==m.id; }
    sealed class EnabledAccountByName { public string name; public bool Matches(Account a)=>a.name==name&&a.enabled; }
    sealed class EntryAccountLookup { public KeyValuePair<string,object> entry; public bool Matches(Account a){return a.name==entry.Key&&a.enabled;} }
    /// <summary>
    /// The answer comes from AccountPermissions for the held account.
    /// </summary>
    sealed class AccountPageLookup { public EntryAccountLookup entryLookup; public Account account; public bool Allows(string page) { return AccountPermissions(account).Contains(page); } }
    sealed class AllowedPages { public string[] allowed; public bool Allows(string page)=>allowed.Contains(page); }
    sealed class PlanById { public string id; public bool Matches(MembershipPlan x)=>x.id==id; }
    /// <summary>
    /// The plan being edited and archived plans are left out of the duplicate check, so keeping a
    /// plan's own name or reusing an archived plan's name passes.
    /// </summary>
    sealed class PlanEdit { public string id,name; public bool IsCurrent(MembershipPlan p)=>p.id==id&&!p.archived; public bool IsDuplicateName(MembershipPlan p)=>!p.archived&&p.id!=id&&p.name.Equals(name,StringComparison.OrdinalIgnoreCase); }
    sealed class MobileTestVisit { public string eventId; public bool Matches(VisitRecord v)=>v.eventId==eventId&&v.deviceId=="mobile-test"; }
    /// <summary>
    /// UsesPlan ignores whether the plan is archived and matches any member still holding the id.
    /// </summary>
    sealed class PlanRemoval { public string id; public bool IsActivePlan(MembershipPlan p)=>p.id==id&&!p.archived; public bool UsesPlan(Member member)=>member.plan==id; }
    /// <summary>
    /// All four checks read the same removed id array. IsKept is the exact complement of IsRemoved.
    /// </summary>
    sealed class DeviceRemoval { public string[] removed; public GymServer server; public bool IsRemovedDevice(Device d)=>removed.Contains(d.id); public bool IsRemoved(string id)=>removed.Contains(id); public bool IsKept(string id)=>!removed.Contains(id); public bool IsRemovedDelivery(DeliveryRecord r)=>removed.Contains(r.deviceId); }
    /// <summary>
    /// A session stays bound to its account only while that account exists, is enabled and still
    /// has the session's role.
    /// </summary>
    sealed class SessionAccount { public Session session; public bool Matches(Account a)=>a.name==session.name&&a.enabled&&a.role==session.role; }
    sealed class ReaderView {
        public GymServer server; public Session u;
        /// <summary>
        /// For non-admin sessions, url, username and certificate fingerprint are blanked. The
        /// secret and token are never returned, only whether they are non-empty.
        /// </summary>
        public object Describe(Device d)=>new {
            id=d.id, name=d.name, isReader=d.isReader, akuApiProfile=d.akuApiProfile, akuCardFormat=d.akuCardFormat,
            akuCertificateFingerprint=u.role=="admin"?d.akuCertificateFingerprint:"", model=d.model, location=d.location, adapter=d.adapter,
            facePhotoUpload=CanUploadMemberFace(d), url=u.role=="admin"?d.url:"", levelIds=d.levelIds, department=d.department,
            capabilities=d.capabilities, icons=d.icons, manufacturer=d.manufacturer, host=d.host, username=u.role=="admin"?d.username:"",
            transport=d.transport, port=d.port, doorCount=d.doorCount, doorNames=d.doorNames, doorRights=d.doorRights,
            planTemplate=d.planTemplate, timeSection=d.timeSection, countEntries=d.countEntries, entryReaders=d.entryReaders,
            entryError=d.entryError, entryLastPoll=d.entryLastPoll, hasPassword=d.secret!="", hasToken=d.token!=""
        };
    }
    sealed class MemberById { public string id; public bool Matches(Member x)=>x.id==id; }
    sealed class DeviceById { public string id; public bool Matches(Device x)=>x.id==id; }
    sealed class MemberSaveRequest { public Dictionary<string,object> b; public bool IsRequestedPlan(MembershipPlan p)=>!p.archived&&p.id==S(b,"plan"); }
    sealed class PlanByName { public MemberSaveRequest request; public string name; public bool Matches(MembershipPlan p)=>!p.archived&&p.name.Equals(name,StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// IsCardTaken skips the member under its original id, so an edited member does not clash with
    /// its own card.
    /// </summary>
    sealed class MemberSaveCheck { public MemberSaveRequest request; public string id,original,card; public bool IsCardTaken(Member x)=>x.id!=original&&x.card==card; public bool HasExistingPassword(Member x)=>x.id==original&&!string.IsNullOrEmpty(x.accessPassword); public bool IsSaved(Member x)=>x.id==id; }
    sealed class SelectedDeviceCapabilities { public MemberSaveCheck check; public MemberSaveRequest request; public Device selected; public bool IsMissing(string x)=>!selected.capabilities.Contains(x); }
    sealed class PlanLookup { public MemberSaveRequest request; public string plan; public bool Matches(MembershipPlan p)=>p.id==plan; }
    sealed class DeviceMembers { public MemberSaveRequest request; public Device d; public bool UsesDevice(Member x)=>MemberDevices(x).Contains(d.id); }
    sealed class DeviceCapabilities { public MemberSaveRequest request; public Device d; public bool IsMissing(string x)=>!d.capabilities.Contains(x); }
    /// <summary>
    /// Unlike MobileClientWork, no slot is released after serving.
    /// </summary>
    sealed class ClientWork { public TcpClient c; public GymServer server; public void Run()=>server.Serve(c); }
    sealed class UserSessions { public Session user; public bool IsSameUser(KeyValuePair<string,Session> x)=>x.Value.name==user.name; }
    sealed class UserAccount { public UserSessions sessions; public string name; public bool Matches(Account a)=>a.name.Equals(name,StringComparison.OrdinalIgnoreCase)&&a.enabled; }
    sealed class RememberedSignInLookup {
        public string hash; public long now; public GymRememberedSignIn entry;
        /// <summary>
        /// Expiry must be strictly after now: with now 100 and expiry 100 the entry is rejected.
        /// The upper bound keeps the ticks within DateTime's range.
        /// </summary>
        public bool IsValid(GymRememberedSignIn item){return item!=null&&item.tokenHash==hash&&item.expiresUtcTicks>now&&item.expiresUtcTicks<=DateTime.MaxValue.Ticks;}
        public bool MatchesAccount(Account item){return item.name==entry.name&&item.enabled;}
    }
    /// <summary>
    /// Rotation drops the previous token and every expired entry. Expiry is checked against
    /// DateTime.UtcNow on each call.
    /// </summary>
    sealed class RememberedSignInRotation { public string previousHash; public bool IsPrevious(GymRememberedSignIn item)=>item!=null&&item.tokenHash==previousHash; public bool IsKept(GymRememberedSignIn item)=>item!=null&&item.tokenHash!=previousHash&&item.expiresUtcTicks>DateTime.UtcNow.Ticks; }
    sealed class RememberedSignInOthers { public string name; public bool IsOther(GymRememberedSignIn item)=>item!=null&&item.name!=name; }
    sealed class CandidateMember { public ImportCandidate r; public bool Matches(Member m)=>m.id==r.id; }
    /// <summary>
    /// Returns null when no row has the id. SingleOrDefault throws if two rows share it.
    /// </summary>
    sealed class PreviewRows { public ImportPreview preview; public ImportCandidate Find (string id) { return preview.rows.SingleOrDefault (r => r.id == id); } }
    /// <summary>
    /// An empty row card turns off the card check, so only an id collision counts; a row with card
    /// "" never clashes on card.
    /// </summary>
    sealed class CandidateConflict { public PreviewRows rows; public ImportCandidate r; public bool Conflicts (Member m) { return m.id == r.id || (r.card != "" && m.card == r.card); } }
    /// <summary>
    /// Doors count from 1. For door 3 on a device named Front with only two names, the length check
    /// fails and the name becomes "Front · Door 3". Ids use invariant culture.
    /// </summary>
    sealed class DoorList { public Device d; public object Door (int n) { return new { id=n.ToString(CultureInfo.InvariantCulture), name=d.doorNames.Length>=n&&d.doorNames[n-1]!=""?d.doorNames[n-1]:d.name+" · Door "+n, deviceId=d.id, configured=true }; } }
    sealed class DeviceMissingCapability { public Device d; public bool IsMissing(string x) => !d.capabilities.Contains (x); }
}

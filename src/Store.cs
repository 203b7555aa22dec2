/*
 * Defines the objects that make up the club's saved data. Store is the root and holds members,
 * plans, devices, staff accounts, receipts, visits, audit history and the mail, online and mobile
 * settings. Session and import-preview types are used while the server runs. Field initialisers
 * give every new object its defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Task = System.Threading.Tasks.Task;

/// <summary>
/// Defaults give a new install mobile access switched on, notifications off and no public origin.
/// </summary>
class MobileOptions
{
    public bool enabled = true;
    public bool notifications = false;
    public string publicOrigin = "";
}

class VisitRecord
{
    public int remaining;
    public bool simulated;
    /// <summary>
    /// The id and time are set when the object is constructed, and time is local time with offset
    /// in round-trip format.
    /// </summary>
    public string id = Guid.NewGuid().ToString("N");
    public string eventId = "", memberId = "", deviceId = "", time = DateTimeOffset.Now.ToString("o");
    public string kind = "entry";
}
class OnlineOptions
{
    public string studioUrl = "";
    public string studioLicenseDigest = "";
    public string studioExpires = "";
    public string studioError = "";
    public bool licenseAllowed;
    public string licenseChecked = "";
    public string licenseDigest = "";
    public string licenseExpires = "";
    public string loginUrl = "";
    public string clubSlug = "";
    public string verifiedAthleteUrl = "";
    public bool enabled;
    public bool connected;
    public bool managementEnabled;
    public bool pushReady, pushEnabled;
    public List<string> executedJobs = new List<string>();
    public string tenantId = "", agentKey = "";
    public string url = "https://gym-service.example";
    public string lastSync = "", lastContact = "", lastError = "";
    public string adminName = "", adminSalt = "", adminHash = "";
    public long revision;
    public Dictionary<string, string> syncedTokens = new Dictionary<string, string>();
    public string[] memberIds = new string[0];
    /// <summary>
    /// Left null by default, unlike the other collections here, so code reading it cannot assume an
    /// empty dictionary.
    /// </summary>
    public Dictionary<string, string> staffAccess = null;
}
/// <summary>
/// VendorSync moves sync from "Not sent" through "Sending · outcome unknown" to either an accepted
/// or an unknown state.
/// </summary>
class Member
{
    public string mobileToken = "";
    public bool isPoints;
    public bool mobileTest;
    public int pointsGranted;
    public int pointsRemaining;
    public string accessPassword = "";
    /// <summary>
    /// plan defaults to "30", the same value as Store.defaultPlan.
    /// </summary>
    public string id = "", name = "", phone = "", card = "", start = "", end = "", plan = "30", deviceId = "", sync = "Not sent", notes = "";
    /// <summary>
    /// VendorSync refuses a member whose methods contain "qr" or "nfc".
    /// </summary>
    public string[] methods = new string[0], deviceIds = new string[0];
    public bool suspended;
}
/// <summary>
/// A new Device is a Hikvision hik-sdk profile over HTTPS. ApplyVendorConfig overwrites these
/// defaults once a configuration is validated.
/// </summary>
class Device
{
    public string akuApiProfile = "new_api";
    public string akuCardFormat = "as-entered";
    /// <summary>
    /// ApplyVendorConfig keeps this only for Akuvox over HTTPS and clears it for every other
    /// adapter and transport.
    /// </summary>
    public string akuCertificateFingerprint = "";
    public bool isReader;
    public bool countEntries;
    public string entryReaders = "1";
    public string entrySince = "";
    public string entryCursor = "";
    public string entryError = "";
    public string entryLastPoll = "";
    /// <summary>
    /// Without an initialiser this stays null, unlike icons and the other arrays.
    /// </summary>
    public string[] entrySerialCursor;
    public string[] icons = new string[0];
    /// <summary>
    /// An empty secret makes VendorSync reject every adapter except Akuvox.
    /// </summary>
    public string id = "", name = "", manufacturer = "Hikvision", model = "", location = "", host = "", username = "admin", secret = "", adapter = "hik-sdk", url = "", token = "";
    public string transport = "https", doorRights = "1", planTemplate = "1", levelIds = "", department = "1";
    /// <summary>
    /// The port stays 0 until ApplyVendorConfig sets it. With no doorNames, VendorDoors falls back
    /// to "Door 1", "Door 2" and so on. ApplyVendorConfig forces timeSection to 255 for Akuvox.
    /// </summary>
    public string[] capabilities = new string[0]; public int port, doorCount = 1, timeSection = 255; public string[] doorNames = new string[0];
}
class Account
{
    /// <summary>
    /// null means GymPagePermissions.Effective uses the role defaults. A non-null list, even an
    /// empty one, is used as given after filtering.
    /// </summary>
    public string[] permissions;
    public string recoveryEmail = "", rememberVersion = "";
    public string name = "", salt = "", hash = "";
    /// <summary>
    /// New accounts start enabled with the operator role.
    /// </summary>
    public string role = "operator";
    public bool enabled = true;
}
class Audit
{
    public string id = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Local time in sortable format, with no offset.
    /// </summary>
    public string time = DateTime.Now.ToString("s"), user = "", action = "", target = "", detail = "";
}
class Receipt
{
    /// <summary>
    /// The id and time are fixed when the object is constructed. The time is local and in sortable
    /// format, and the currency defaults to IQD.
    /// </summary>
    public string id = Guid.NewGuid().ToString("N"), time = DateTime.Now.ToString("s"), member = "", name = "", currency = "IQD", action = "";
    public decimal amount;
}
class GymProfile
{
    public string name = "", logo = "", address = "", phone = "";
}
class MembershipPlan
{
    public string id = "", name = "", unit = "days", currency = "IQD";
    /// <summary>
    /// With unit "days", a new plan runs 30 days and its price starts at zero.
    /// </summary>
    public int duration = 30;
    public decimal price;
    public bool enabled = true;
    public bool archived;
}
/// <summary>
/// Every list and settings object is created up front, so a new Store never holds a null
/// collection.
/// </summary>
class Store
{
    public GymRecoveryMailSettings recoveryMail = new GymRecoveryMailSettings();
    public bool automaticUpdates = false;
    public OnlineOptions online = new OnlineOptions();
    public MobileOptions mobile = new MobileOptions();
    public List<VisitRecord> visits = new List<VisitRecord>();
    public List<MembershipPlan> plans = new List<MembershipPlan>();
    public GymProfile gym = new GymProfile();
    public List<DeliveryRecord> deliveries = new List<DeliveryRecord>();
    public List<Member> members = new List<Member>();
    public List<string> retiredMemberIds = new List<string>();
    public List<Device> devices = new List<Device>();
    public List<Account> accounts = new List<Account>();
    public List<Audit> history = new List<Audit>();
    public List<Receipt> receipts = new List<Receipt>();
    public string defaultPlan = "30";
}
class Session
{
    /// <summary>
    /// VendorOpen, VendorSync and ProbeZk record name as the acting user in each audit entry they
    /// log.
    /// </summary>
    public string name, role;
    public DateTime expires;
    public string[] permissions;
    /// <summary>
    /// Switches CanSuspend between requiring "add" and the supervisor-with-"doors" rule.
    /// </summary>
    public bool permissionsExplicit;
    internal bool pagePermissionAuthorized;
}
class ImportCandidate
{
    public string id = "", name = "", card = "", start = "", end = "";
}
class ImportPreview
{
    public string user;
    public string device;
    public DateTime expires;
    public List<ImportCandidate> rows;
}
class VerificationResult
{
    /// <summary>
    /// A new result counts as supported but not matched until a comparison sets matched.
    /// </summary>
    public bool supported = true;
    public bool matched;
    public string[] differences = new string[0];
    public string scope = "ID, name, card, validity, suspension and configured door rights. Biometric enrollment and physical access are not verified.";
}
class TerminalBiometricResult
{
    /// <summary>
    /// Collect sets alreadyPresent when the terminal already holds the credential and enrolled when
    /// it stores or reads a new one.
    /// </summary>
    public bool enrolled, alreadyPresent;
    public string message = "";
}
class EntryEvent
{
    public int major, minor, reader;
    public string serial = "", time = "", employeeNumber = "";
}

/*
 * Validates and probes Akuvox terminal settings, tracks what was written to each terminal per
 * member, reports terminal reachability, counts verified entries from Hik ISAPI terminals against
 * visit balances, replaces the account store after an emailed code, and uploads member face
 * photos. Most methods read or change the shared Store in db and then call Save(). Delivery writes
 * follow a fixed order: BeginDelivery before a write, then CompleteDelivery or UnknownDelivery
 * after it. Reachability and entry counting run on background tasks that update device and
 * connection objects in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
partial class GymServer : IDisposable {
    /// <summary>
    /// Passed unchanged to both GymRecovery.Send and GymRecovery.Consume in ReplaceLocalAccount, so
    /// the code is issued and checked under the same purpose.
    /// </summary>
    const string NewAccountPurpose = "fresh-account";
    const string GymAssignmentAuthority = "https://license.vendor.example/gym-assignment.php";
    /// <summary>
    /// Thirty days in seconds: 30 × 24 × 60 × 60 = 2,592,000.
    /// </summary>
    const int GymRememberedSignInSeconds = 30 * 24 * 60 * 60;
    /// <summary>
    /// Also used as the maximum Akuvox API password length in ValidateAkuvoxConfig.
    /// </summary>
    const int GymRememberedSignInLimit = 128;
    /// <summary>
    /// True while a background refresh started by ReadDeviceConnections is running; it stops a
    /// second refresh from starting at the same time.
    /// </summary>
    bool checkingDeviceConnections;
    bool accountReplacementPending;
    GymDesktopUpdater gymUpdater;
    GymEmailRecovery gymRecovery;
    TcpListener mobileListener;
    internal Func<string, object, Dictionary<string, object>> OnlineRequestOverride;
    readonly string root, folder;
    readonly bool demo;
    readonly TcpListener listener;
    Store db;
    /// <summary>
    /// Read on each pass of the entry-monitoring loop on a background thread; volatile so that loop
    /// sees the change.
    /// </summary>
    volatile bool stop;
    public readonly int Port;
    List<GymRememberedSignIn> gymRememberedSignIns;
    /// <summary>
    /// Throws at the first invalid field with a message for the user. allowAutomatic accepts
    /// profile "auto" and skips the A05V2 relay rule, because the model may not be known yet. The
    /// profile is checked only when the key is present, so a missing profile passes.
    /// </summary>
    static void ValidateAkuvoxConfig(Dictionary<string, object> settings, bool allowAutomatic = false) {
        int port;
        if (!int.TryParse(S(settings, "port"), out port) || port < 1 || port > 65535) throw new Exception("Enter the Akuvox HTTP/HTTPS port (1–65535).");
        int count; string host = S(settings, "host").Trim(), transport = S(settings, "transport"),
            profile = S(settings, "akuApiProfile");
        // Allows an alphanumeric first character, then up to 127 letters, digits, dots, colons or
        // hyphens, so a scheme, path or slash fails. Uri.CheckHostName then rejects text that is
        // neither a host name nor an IP address.
        if (!Regex.IsMatch(host, @"^[A-Za-z0-9][A-Za-z0-9.:-]{0,127}$") || Uri.CheckHostName(host) == UriHostNameType.Unknown) throw new Exception("Enter the Akuvox IP or host without a URL or port.");
        if (transport != "http" && transport != "https") throw new Exception("Choose HTTP or HTTPS for Akuvox.");
        if (AkuvoxHttps.NormalizeFingerprint(S(settings, "akuCertificateFingerprint")) != "" && transport != "https")
            throw new Exception("An Akuvox certificate fingerprint requires HTTPS.");
        if (S(settings, "username").Length > 63 || S(settings, "password").Length > GymRememberedSignInLimit) throw new Exception("Akuvox API account is too long.");
        // For example, doorCount "5" or "0" is rejected, and "2" passes here but must still
        // satisfy the profile and model rules below.
        if (!int.TryParse(S(settings, "doorCount"), out count) || count < 1 || count > 4) throw new Exception("Configure 1–4 native Akuvox relays, according to the model.");
        if (settings.ContainsKey("akuApiProfile") && profile != "new_api" && profile != "x915-api" && profile != "legacy-access" && !(allowAutomatic && profile == "auto")) throw new Exception("Choose a supported Akuvox API profile.");
        if (profile == "x915-api" && count > 3) throw new Exception("X915 legacy supports up to three native relays.");
        if (!allowAutomatic && profile == "legacy-access" && S(settings, "model").Equals("A05V2", StringComparison.OrdinalIgnoreCase) && count != 1) throw new Exception("Configure one native relay for the A05V2.");
        string[] names = DoorNames(settings);
        if (names.Length > count || names.Any(name => name.Length > 80)) throw new Exception("Provide up to one name per Akuvox relay, at most 80 characters each.");
        // The returned value is discarded; only an exception from this call affects validation of
        // doorRights against the relay count.
        VendorSdk.Rights(new Device { doorRights = S(settings, "doorRights"), doorCount = count });
        if (settings.ContainsKey("akuCardFormat") && S(settings, "akuCardFormat") != "as-entered" && S(settings, "akuCardFormat") != "decimal-hex")
            throw new Exception("Select an Akuvox card format.");
    }
    /// <summary>
    /// Checks only the port; the trimmed host and the transport go straight to
    /// AkuvoxHttps.ReadCertificate.
    /// </summary>
    object ReadAkuvoxCertificate(Dictionary<string, object> settings, Session user) {
        Require(user, "admin"); if (demo) throw new Exception("Read the device certificate from the live Windows application.");
        int port; if (!int.TryParse(S(settings, "port"), out port) || port < 1 || port > 65535) throw new Exception("Enter the Akuvox HTTP/HTTPS port (1–65535).");
        return AkuvoxHttps.ReadCertificate(S(settings, "host").Trim(), S(settings, "transport"), port);
    }
    static bool NeedsAkuvoxDetection(Dictionary<string, object> settings) {
        return S(settings, "akuApiProfile") == "auto" || S(settings, "model") == "auto";
    }
    /// <summary>
    /// Runs the full resolution with relay checks and returns only the connection description; the
    /// resolved settings are discarded.
    /// </summary>
    object TestAkuvoxDraft(Dictionary<string, object> settings, Session user) {
        Require(user, "admin");
        if (S(settings, "adapter") != "akuvox") throw new Exception("Select Akuvox before testing draft settings.");
        object result;
        ResolveAkuvoxSettings(settings, true, out result);
        return result;
    }
    /// <summary>
    /// Returns a copy of settings with profile and model filled in from the device, so the caller's
    /// dictionary is not changed. The connection description comes back through result.
    /// </summary>
    Dictionary<string, object> ResolveAkuvoxSettings(Dictionary<string, object> settings, bool checkRelays, out object result) {
        ValidateAkuvoxConfig(settings, true);
        var resolved = new Dictionary<string, object>(settings);
        string requestedProfile = S(settings, "akuApiProfile");
        // An empty profile is probed as new_api.
        var device = new Device { adapter = "akuvox", model = S(settings, "model"), akuApiProfile = requestedProfile == "" ? "new_api" : requestedProfile };
        var saved = S(settings, "id") == "" ? null : FindDevice(S(settings, "id"));
        ApplyVendorConfig(device, settings, "akuvox");
        // The saved certificate fingerprint and password are reused only when host, port and
        // transport equal the saved device. The password is reused only if the draft leaves it
        // blank and the username matches exactly, so a stored password is never sent to a
        // different endpoint or account.
        if (saved != null && SameVendorEndpoint(saved, "akuvox", device.host, device.port, device.transport)) {
            if (!settings.ContainsKey("akuCertificateFingerprint")) device.akuCertificateFingerprint = saved.akuCertificateFingerprint;
            if (device.secret == "" && string.Equals(saved.username, device.username, StringComparison.Ordinal)) device.secret = saved.secret;
        }
        // Demo mode contacts nothing: "auto" or empty becomes new_api, and model "auto" becomes
        // "Akuvox".
        if (demo) {
            resolved["akuApiProfile"] = requestedProfile == "auto" || requestedProfile == "" ? "new_api" : requestedProfile;
            if (device.model == "auto") resolved["model"] = "Akuvox";
            result = new { demo = true, message = "Demo connection only. No physical device was contacted." };
            return resolved;
        }
        Dictionary<string, object> system;
        if (requestedProfile == "auto") {
            device.akuApiProfile = "new_api";
            try {
                system = AkuvoxApi.ProbeSystem(device, false);
            } catch (AkuvoxEndpointUnavailable) {
                system = AkuvoxApi.ProbeSystem(device, true);
                string model = AkuvoxApi.Text(system, "Model"), firmware = AkuvoxApi.Text(system, "FirmwareVersion");
                bool x915 = model.Equals("X915S", StringComparison.OrdinalIgnoreCase)
                    || model.Equals("X915", StringComparison.OrdinalIgnoreCase);
                device.akuApiProfile = x915 && firmware.StartsWith("915.", StringComparison.Ordinal) ? "x915-api" : "legacy-access";
            }
        } else {
            // An explicit profile other than new_api is probed through the legacy path.
            system = AkuvoxApi.ProbeSystem(device, device.akuApiProfile != "new_api");
        }
        string detectedModel = AkuvoxApi.Text(system, "Model");
        // The user's model is kept only for a non-legacy profile that was chosen explicitly with a
        // concrete model; otherwise the detected model replaces it.
        if (device.akuApiProfile == "legacy-access" || requestedProfile == "auto" || device.model == "auto" || device.model == "") {
            resolved["model"] = detectedModel;
            device.model = detectedModel;
        }
        resolved["akuApiProfile"] = device.akuApiProfile;
        result = AkuvoxApi.DescribeConnection(device, system, checkRelays);
        return resolved;
    }
    /// <summary>
    /// Hashes, with SHA-256, the JSON of the member fields and device address, credential and
    /// access fields that a write depends on, plus the certificate fingerprint when set. Changing
    /// any of them, including the device password, changes the hash, and DeliveryCurrent then
    /// treats the record as stale. Adding, removing or reordering properties changes every hash and
    /// makes all stored records stale.
    /// </summary>
    string DeliveryFingerprint(Member m, Device d) {
        string value = Json().Serialize(new { m.id, m.name, m.card, m.accessPassword, m.start, m.end, m.methods, m.suspended, deviceId = d.id, d.adapter, d.akuApiProfile, d.akuCardFormat, d.host, d.port, d.url, d.username, d.secret, d.token, d.doorRights, d.planTemplate, d.timeSection, d.levelIds, d.department, d.capabilities });
        if (!string.IsNullOrEmpty(d.akuCertificateFingerprint)) value += "|" + d.akuCertificateFingerprint;
        using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
    }
    /// <summary>
    /// Gets or creates the single record for this member and device pair, creating the list if it
    /// is missing. A new record is added to db but not saved here.
    /// </summary>
    DeliveryRecord Delivery(Member m, Device d) {
        if (db.deliveries == null) db.deliveries = new List<DeliveryRecord>();
        var record = db.deliveries.Find(r => r.memberId == m.id && r.deviceId == d.id);
        if (record == null) { record = new DeliveryRecord { memberId = m.id, deviceId = d.id }; db.deliveries.Add(record); }
        return record;
    }
    /// <summary>
    /// False when the member or device has been deleted, or when either has changed since the
    /// record's fingerprint was taken.
    /// </summary>
    bool DeliveryCurrent(DeliveryRecord record) {
        var m = db.members.Find(x => x.id == record.memberId);
        var d = db.devices.Find(x => x.id == record.deviceId);
        return m != null && d != null && record.fingerprint == DeliveryFingerprint(m, d);
    }
    /// <summary>
    /// Saves before the device write, so a crash or failure during the write leaves an
    /// outcome-unknown record rather than none. checkedAt is cleared so an earlier verification
    /// time does not carry over.
    /// </summary>
    void BeginDelivery(Member m, Device d) {
        var record = Delivery(m, d);
        record.sentAt = DateTime.Now.ToString("s");
        record.checkedAt = "";
        record.status = "outcome-unknown";
        record.message = "Write started; result has not been confirmed.";
        record.fingerprint = DeliveryFingerprint(m, d);
        Save();
    }
    /// <summary>
    /// Keeps the sentAt and fingerprint set by BeginDelivery and changes only the status and
    /// message.
    /// </summary>
    void UnknownDelivery(Member m, Device d) {
        var record = Delivery(m, d);
        record.status = "outcome-unknown";
        record.message = "Write was not confirmed. Read device state before retrying.";
        Save();
    }
    /// <summary>
    /// Reads the member back from the device. Status is verified only when read-back is supported
    /// and matched; otherwise it is accepted-unverified after a write, or not-matched for a
    /// check-only call (wasSent false).
    /// </summary>
    SyncOutcome CompleteDelivery(Member m, Device d, Session u, bool wasSent = true) {
        var record = Delivery(m, d);
        VerificationResult result;
        // A read-back exception becomes a result with one difference message and its other fields
        // at their defaults, so it can never produce verified.
        try { result = VendorSdk.VerifyMember(d, m); } catch (Exception ex) { result = new VerificationResult { differences = new[] { "Read-back failed: " + ex.Message } }; }
        record.checkedAt = DateTime.Now.ToString("s");
        record.status = result.supported && result.matched ? "verified"
            : (wasSent ? "accepted-unverified" : "not-matched");
        record.message = record.status == "verified" ? "Member data matched on device. Biometric enrollment and physical access remain untested." : string.Join("; ", result.differences);
        record.fingerprint = DeliveryFingerprint(m, d);
        // Only a verified result changes the member's sync text; the other statuses leave the
        // previous text.
        if (record.status == "verified") m.sync = "Device data matched · access untested";
        Log(u.name, "Verify member data", m.id, d.name + " / " + record.status);
        Save();
        return new SyncOutcome { memberId = m.id, deviceId = d.id, status = record.status, message = record.message, verification = result };
    }
    /// <summary>
    /// Check-only verification with no write, so a mismatch is stored as not-matched.
    /// </summary>
    object VerifySelectedMember(Dictionary<string, object> b, Session u) {
        Require(u, "admin");
        if (demo) throw new Exception("Demo mode cannot verify physical-device data.");
        var m = FindMember(S(b, "memberId")); var d = FindDevice(S(b, "deviceId"));
        return CompleteDelivery(m, d, u, false);
    }
    /// <summary>
    /// Returns DateTimeOffset.MinValue for text that cannot be parsed; entry monitoring treats
    /// MinValue as having no time cursor.
    /// </summary>
    static DateTimeOffset ParseDeviceEventTime(string value) {
        DateTimeOffset parsed;
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed) ? parsed : DateTimeOffset.MinValue;
    }
    /// <summary>
    /// Returns the cached statuses at once and refreshes in the background. Entries for deleted
    /// devices are dropped, and an entry is rebuilt when the device no longer matches it. Entries
    /// checked 15 seconds ago or more are queued. While a refresh is running, queued entries are
    /// not checked; their CheckedAt stays old, so a later call picks them up.
    /// </summary>
    object ReadDeviceConnections(Session user) {
        Require(user, "admin");
        if (demo) return db.devices.Select(device => new { id = device.id, status = "demo" }).ToArray();
        var now = DateTime.UtcNow;
        var pending = new List<DeviceConnection>();
        foreach (var stale in deviceConnections.Keys.Except(db.devices.Select(device => device.id)).ToArray()) deviceConnections.Remove(stale);
        foreach (var device in db.devices) {
            DeviceConnection connection;
            if (!deviceConnections.TryGetValue(device.id, out connection) || !connection.Matches(device)) {
                connection = new DeviceConnection { Id = device.id, Host = device.host, Port = device.port };
                deviceConnections[device.id] = connection;
            }
            if (now - connection.CheckedAt >= TimeSpan.FromSeconds(15)) pending.Add(connection);
        }
        if (!checkingDeviceConnections && pending.Count != 0) {
            checkingDeviceConnections = true;
            Task.Run(async delegate {
                try { await RefreshDeviceConnections(pending); } finally { checkingDeviceConnections = false; }
            });
        }
        return db.devices.Select(device => new { id = device.id, status = deviceConnections[device.id].Status }).ToArray();
    }
    /// <summary>
    /// Checks eight connections at a time; for example, 20 devices run as batches of 8, 8 and 4,
    /// and each batch waits for its slowest check.
    /// </summary>
    async Task RefreshDeviceConnections(List<DeviceConnection> connections) {
        for (int index = 0; index < connections.Count; index += 8)
            await Task.WhenAll(connections.Skip(index).Take(8).Select(CheckDeviceConnection).ToArray());
    }
    /// <summary>
    /// Marks the device connected only if the TCP connect finishes successfully within 2 seconds. A
    /// timeout or a failed connect marks it disconnected, and CheckedAt is updated in both cases.
    /// </summary>
    async Task CheckDeviceConnection(DeviceConnection connection) {
        using (var client = new TcpClient()) {
            var attempt = client.ConnectAsync(connection.Host, connection.Port);
            bool connected = await Task.WhenAny(attempt, Task.Delay(TimeSpan.FromSeconds(2))) == attempt && attempt.Status == TaskStatus.RanToCompletion;
            if (connected) {
                connection.Status = "connected";
            } else {
                connection.Status = "disconnected";
            }
        }
        connection.CheckedAt = DateTime.UtcNow;
    }
    /// <summary>
    /// Counts only events with major 5 and a minor code in this fixed list as successful
    /// authentication.
    /// </summary>
    static bool SuccessfulAuthentication(EntryEvent e) {
        return e.major == 5 && new[] { 1, 2, 16, 34, 38, 40, 43, 46, 54, 57, 60, 63, 66, 69, 72, 75, 77, 101, 105, 153 }.Contains(e.minor);
    }
    /// <summary>
    /// Every 15 seconds until stop is set, snapshots the counting Hik ISAPI devices and polls each
    /// one. Because the loop awaits network calls, it looks each device up again by id afterwards
    /// and skips devices deleted meanwhile. It reads and changes the store only under gate, as
    /// requests do, never across a network call. Any exception, including an invalid entrySince,
    /// ends that pass and waits for the next one.
    /// </summary>
    void StartEntryMonitoring() {
        Task.Run(async delegate {
            while (!stop) {
                try {
                    Device[] devices; lock (gate) devices = db.devices.ToArray();
                    var targets = devices.Where(d => d.countEntries && d.adapter == "hik-isapi" && AccessEventMonitor.Supports(d.model)).Select(d => new { d.id, d.host, d.port, d.username, d.secret, d.model, d.entryReaders, since = DateTimeOffset.Parse(d.entrySince), cursor = ParseDeviceEventTime(d.entryCursor), serialCursorKnown = d.entrySerialCursor != null }).ToArray();
                    bool changed = false;
                    // Devices that have a time cursor but no serial cursor list get one built
                    // first, so the poll below can use it.
                    foreach (var target in targets.Where(t => !t.serialCursorKnown && t.cursor > DateTimeOffset.MinValue)) {
                        var cursors = await AccessEventMonitor.FindCursors(target.host, target.port, target.username, target.secret, target.cursor, 0, CancellationToken.None);
                        if (cursors.Length > 0) Array.Sort(cursors, StringComparer.Ordinal);
                        lock (gate) {
                            var device = db.devices.Find(d => d.id == target.id);
                            if (device != null) { device.entrySerialCursor = cursors; changed = true; }
                        }
                    }
                    foreach (var target in targets) {
                        var result = await AccessEventMonitor.Poll(target.host, target.port, target.username, target.secret, target.cursor, target.serialCursorKnown, null, DateTimeOffset.Now, CancellationToken.None);
                        if (result.serialCursor.Length > 0) Array.Sort(result.serialCursor, StringComparer.Ordinal);
                        lock (gate) {
                            var device = db.devices.Find(d => d.id == target.id);
                            if (device == null) continue;
                            // A device whose serial cursor was unknown always triggers a save, so its
                            // new serial cursor is stored.
                            if (!target.serialCursorKnown) changed = true;
                            foreach (var entry in result.events) if (RecordEntry(device, entry)) changed = true;
                            device.entrySerialCursor = result.serialCursor;
                            if (result.cursor > target.cursor) { device.entryCursor = AccessEventMonitor.Format(result.cursor); changed = true; }
                            // changed is not reset between devices, so after one change every later
                            // device in the same pass also saves.
                            if (changed) Save();
                        }
                    }
                } catch (Exception ex) { Console.WriteLine("Entry event monitoring failed: " + ex.Message); }
                await Task.Delay(TimeSpan.FromSeconds(15));
            }
        });
    }
    /// <summary>
    /// Returns true only when a visit record is added. The event must be successful, carry a serial
    /// other than empty or "0", and have a time from entrySince up to 2 minutes from now. Its
    /// reader must appear in entryReaders; for example, readers "1,3" accept reader 3 and reject
    /// reader 2. The member is found by employeeNumber.
    /// </summary>
    bool RecordEntry(Device d, EntryEvent e) {
        DateTimeOffset time, since;
        if (!SuccessfulAuthentication(e) || string.IsNullOrWhiteSpace(e.serial) || e.serial == "0" || !DateTimeOffset.TryParse(e.time, out time) || !DateTimeOffset.TryParse(d.entrySince, out since) || time < since || time > DateTimeOffset.Now.AddMinutes(2)) return false;
        if (!d.entryReaders.Split(',').Contains(e.reader.ToString(CultureInfo.InvariantCulture))) return false;
        var m = db.members.Find(x => x.id == e.employeeNumber);
        if (m == null) return false;
        // The event id joins the serial and the time; the same id is never counted twice,
        // whichever member it was recorded for.
        string eventId = e.serial + ":" + time.ToString("o");
        if (db.visits.Any(v => v.memberId == m.id && v.eventId == eventId)) return false;
        if (db.visits.Any(v => v.eventId == eventId && v.memberId != m.id)) return false;
        // The start date is inclusive. The end date is exclusive and applies only to time
        // memberships, not visit-balance members.
        if (m.suspended || time.LocalDateTime < Date(m.start) || (!m.isPoints && time.LocalDateTime >= Date(m.end))) return false;
        // With no visits left, the entry is recorded as over-limit with 0 remaining and the
        // balance is not made negative. With 3 left, an entry stores 2.
        if (m.isPoints && m.pointsRemaining < 1) {
            db.visits.Add(new VisitRecord { eventId = eventId, memberId = m.id, deviceId = d.id, time = time.ToString("o"), kind = "over-limit", remaining = 0 });
            Log("device", "Access beyond visit balance", m.id, "Verify terminal permissions; balance was not made negative."); return true;
        }
        if (m.isPoints) m.pointsRemaining -= 1;
        db.visits.Add(new VisitRecord { eventId = eventId, memberId = m.id, deviceId = d.id, time = time.ToString("o"), kind = "entry", remaining = m.pointsRemaining });
        Log("device", "Verified entry", m.id, m.isPoints ? "Remaining visits: " + m.pointsRemaining : "Time membership entry"); return true;
    }
    /// <summary>
    /// Readers must be a comma list of numbers 1 to 99 with no spaces or leading zeros, such as
    /// "1,2"; "0" and "1, 2" fail. The list is checked even when disabling.
    /// </summary>
    object EntryMonitoringSettings(Dictionary<string, object> b, Session u) {
        Require(u, "admin"); var d = FindDevice(S(b, "deviceId"));
        bool enable = S(b, "enabled") == "true"; string readers = S(b, "readers");
        if (!Regex.IsMatch(readers, "^[1-9][0-9]?(,[1-9][0-9]?)*$")) throw new Exception("Enter entry reader numbers, for example 1. Do not include exit readers.");
        // Only turning monitoring on from off resets entrySince and the cursor to now, so earlier
        // events are not counted; saving again while it is on keeps the cursor.
        if (enable && !d.countEntries) { d.entrySince = DateTimeOffset.Now.ToString("o"); d.entryCursor = d.entrySince; }
        d.countEntries = enable; d.entryReaders = readers; d.entryError = "";
        Log(u.name, "Entry monitoring", d.id, enable ? "Enabled for entry readers " + readers : "Disabled"); Save();
        return new { message = "Entry monitoring saved. Verify one real successful entry before relying on device visit counting." };
    }
    /// <summary>
    /// Handles two steps. The "/api/start-fresh/send" path emails a code; any other path confirms
    /// it and stages a new store holding only one admin account. The recovery binding comes from
    /// the first enabled admin and is passed to both Send and Consume. An email that already has an
    /// account is reported on send and rejected on confirm.
    /// </summary>
    object ReplaceLocalAccount(string path, Dictionary<string, object> body) {
        if (demo || db.accounts.Count == 0) throw new Exception("Use the setup form to create the first administrator account.");
        string email = GymEmailRecovery.Email(S(body, "email")); var existing = db.accounts.FirstOrDefault(x => x.recoveryEmail == email);
        if (existing != null) {
            if (path.EndsWith("/send", StringComparison.Ordinal)) return new { alreadyUsed = true, name = existing.name, email = email };
            throw new Exception("This email is already registered. Use Forgot password to request a recovery code.");
        }
        var current = db.accounts.FirstOrDefault(account => account.role == "admin" && account.enabled);
        string binding = RecoveryBinding(current);
        if (path == "/api/start-fresh/send") return new { alreadyUsed = false, email = email, challengeId = GymRecovery.Send(email, NewAccountPurpose, binding, true, DateTime.UtcNow) };
        object confirmed;
        // Object.Equals with a boxed true means only a JSON boolean true is accepted; the string
        // "true" fails.
        if (!body.TryGetValue("confirmed", out confirmed) || !Object.Equals(confirmed, true)) throw new Exception("Check the box to confirm the reset.");
        string password = S(body, "password");
        if (password != S(body, "confirmation")) throw new Exception("Passwords do not match.");
        // The replacement account is built before the code is consumed, so an exception while
        // building it leaves the code unused.
        var replacement = PasswordAccount("admin", password, "admin", true);
        GymRecovery.Consume(S(body, "challengeId"), email, NewAccountPurpose, binding, S(body, "code"), DateTime.UtcNow);
        replacement.recoveryEmail = email;
        var fresh = new Store(); fresh.accounts.Add(replacement);
        fresh.history.Add(new Audit { user = replacement.name, action = "Create Admin", target = replacement.name, detail = "Verified recovery email" });
        // Only stages the store replacement and the removal of member photos for the profile
        // folder; the db in this process stays unchanged, and accountReplacementPending records
        // that a replacement is staged.
        AccountProfileReplacement.Stage(folder, source => {
            GymStartupProfileReplacement.StageStore(source, fresh);
            MemberPhotoStore.StageRemove(source, root);
        });
        accountReplacementPending = true; GymRecovery.Clear();
        return new { success = true };
    }
    /// <summary>
    /// Needs a "face" capability and either a Hik adapter or an Akuvox device accepted by
    /// AkuvoxFace.Supports.
    /// </summary>
    static bool CanUploadMemberFace(Device device) {
        return device.capabilities != null && device.capabilities.Contains("face") && ((device.adapter == "hik-isapi" || device.adapter == "hik-sdk") || AkuvoxFace.Supports(device));
    }
    object UploadMemberFace(Dictionary<string, object> body, Session user) {
        Require(user, "admin", "operator");
        if (demo) throw new Exception("Face upload requires a live device.");
        var m = FindMember(S(body, "id"));
        // Visit-balance members and members with an imported draft sync text are refused before
        // any device call.
        if (m.isPoints || (m.sync ?? "").StartsWith("Imported draft", StringComparison.Ordinal)) throw new Exception("Review this member's access configuration before adding a face photo.");
        var d = FindDevice(S(body, "deviceId"));
        if (m.methods == null || !m.methods.Contains("face") || !MemberDevices(m).Contains(d.id)) throw new Exception("Save Face and the destination device on this member first.");
        if (!CanUploadMemberFace(d)) throw new Exception("Face upload is unavailable for the selected device profile.");
        if (string.IsNullOrWhiteSpace(d.username) || string.IsNullOrEmpty(d.secret)) throw new Exception("Save the device account username and password first.");
        int webPort = d.port;
        // hik-sdk devices use a separate terminal web port, 80 unless the request gives one from 1
        // to 65535.
        if (d.adapter == "hik-sdk") {
            webPort = 80;
            string value = S(body, "webPort");
            if (value != "" && (!int.TryParse(value, out webPort) || webPort < 1 || webPort > 65535)) throw new Exception("Enter the terminal web port.");
        }
        var photo = GymFacePhoto.Decode(S(body, "photo"));
        TerminalBiometricResult result;
        try {
            try {
                result = d.adapter == "akuvox" ? new AkuvoxFace(d).Enroll(m, photo)
                    : TerminalEnrollment.Collect(d, webPort, "face", m, 1, photo);
            } catch {
                Log(user.name, "Upload member face", m.id, d.name + " / unconfirmed");
                Save();
                throw;
            }
        } finally { Array.Clear(photo, 0, photo.Length); }
        // For example, enrolled false with alreadyPresent true is logged as "existing face
        // preserved".
        string status = result.enrolled ? "confirmed" : result.alreadyPresent ? "existing face preserved" : "unconfirmed";
        Log(user.name, "Upload member face", m.id, d.name + " / " + status);
        Save();
        return result;
    }
}

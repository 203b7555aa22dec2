/*
 * Runs the licence, update, password-recovery, staff-account and member-link operations of the gym
 * server. All of them work on the shared `db` object and persist it with `Save()`, usually after a
 * `Log` entry. Requests go through `Operation`, which checks the licence and sets the per-request
 * page flag before `OperationCore` runs. Admin-only actions call `Require(user, "admin")` first.
 * Password recovery binds every code and reset token to a digest of the account's current
 * credentials and e-mail, so a change to any of them breaks requests that are already in progress.
 * Member links use the LAN origin unless the online roster has been synchronised.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

partial class GymServer : IDisposable
{
    /// <summary>
    /// Reads the stored activation code and validates it with activation turned off. On success it
    /// marks the returned dictionary as active. Any failure, including a missing file, returns an
    /// inactive result instead of throwing, so callers can branch on `["active"]`.
    /// </summary>
    Dictionary<string, object> GymLicenseStatus()
    {
        try
        {
            string code = File.ReadAllText(Path.Combine(folder, "braranix-license.txt"));
            var result = BraranixShortLicense.Check(
                code,
                "braranix-gym",
                Path.Combine(folder, "short-license-activations"),
                false);
            result["active"] = true;
            result["status"] = "Active";
            return result;
        }
        catch (Exception ex)
        {
            return new Dictionary<string, object>
            {
                { "active", false },
                { "status", "Activation required" },
                {
                    "message",
                    ex is FileNotFoundException
                        ? "Enter your BRARANIX GYM activation code."
                        : ex.Message
                }
            };
        }
    }

    /// <summary>
    /// Validates the code with activation turned on before touching the licence file, so a code
    /// that is rejected leaves the current licence in place.
    /// </summary>
    object GymActivate(Dictionary<string, object> b, Session user)
    {
        Require(user, "admin");
        string code = BraranixShortLicense.Normalize(S(b, "code"));
        BraranixShortLicense.Check(
            code,
            "braranix-gym",
            Path.Combine(folder, "short-license-activations"),
            true);
        string licenseFile = Path.Combine(folder, "braranix-license.txt");
        string temporaryFile = licenseFile + ".tmp";
        // The code is written to a temporary file and then swapped in. `File.Replace` keeps the
        // previous licence as a `.bak` copy. A first activation has nothing to replace, so it
        // moves the file instead.
        File.WriteAllText(temporaryFile, code);
        if (File.Exists(licenseFile)) File.Replace(temporaryFile, licenseFile, licenseFile + ".bak");
        else File.Move(temporaryFile, licenseFile);
        return GymLicenseStatus();
    }

    /// <summary>
    /// Blocks only the creation of new devices. Existing data stays usable when the licence is
    /// inactive.
    /// </summary>
    void RequireDeviceCreationLicense()
    {
        if (!(bool)GymLicenseStatus()["active"])
            throw new Exception("Activate or renew BRARANIX GYM to add a new device. Existing records and settings remain available.");
    }
    GymDesktopUpdater GymUpdates
    {
        get
        {
            // Creates the updater on first use from the public key in the program root and the
            // running assembly version. The delegate reads `automaticUpdates` under `gate` each
            // time it is called, so later preference changes are seen without rebuilding the
            // updater.
            return gymUpdater ?? (gymUpdater = new GymDesktopUpdater
                (folder, File.ReadAllText(Path.Combine(root, "update-public-key.xml")),
                 typeof(Program).Assembly.GetName().Version,
                 () => { lock (gate) return db.automaticUpdates; }));
        }
    }
    void StartGymUpdates() { if (!demo) GymUpdates.Start(); }

    /// <summary>
    /// Admin-only dispatcher for the update routes. An unknown path throws.
    /// </summary>
    object GymUpdateAction(string path, Dictionary<string, object> b, Session u)
    {
        Require(u, "admin");
        if (path == "/api/update/preferences")
        {
            // Without `save` = "yes" this route only reports the current preference. Only the
            // exact strings "true" and "false" are accepted.
            if (S(b, "save") == "yes")
            {
                string enabled = S(b, "automatic");
                if (enabled != "true" && enabled != "false") throw new Exception("Choose ON or OFF for automatic updates.");
                db.automaticUpdates = enabled == "true";
                Log(u.name, "Change update preferences", "Windows", db.automaticUpdates ? "Automatic check enabled" : "Automatic check disabled");
                Save();
                // Turning automatic updates on runs a check at once, except in demo mode.
                if (db.automaticUpdates && !demo) GymUpdates.Check(true);
            }
            return new { automatic = db.automaticUpdates, feed = GymDesktopUpdater.Feed };
        }
        if (path == "/api/update/status") return GymUpdates.Status();
        if (path == "/api/update/check") { GymUpdates.Check(db.automaticUpdates); return GymUpdates.Status(); }
        if (path == "/api/update/download") { GymUpdates.Download(); return GymUpdates.Status(); }
        if (path == "/api/update/install")
        {
            if (demo) throw new Exception("Install updates from the live Windows application.");
            // Sessions whose name starts with "online:" cannot install updates, so installing
            // needs a session on the gym computer.
            if (u.name.StartsWith("online:", StringComparison.Ordinal)) throw new Exception("Install updates from the Windows computer at the gym.");
            return GymUpdates.Install(S(b, "confirmed") == "yes", true);
        }
        throw new Exception("Unknown update action.");
    }

    /// <summary>
    /// Creates empty mail settings on first access and stores them on `db`.
    /// </summary>
    GymRecoveryMailSettings RecoverySettings { get { return db.recoveryMail ?? (db.recoveryMail = new GymRecoveryMailSettings()); } }
    GymEmailRecovery GymRecovery { get { return gymRecovery ?? (gymRecovery = new GymEmailRecovery(() => RecoverySettings)); } }
    Account RecoveryAccount(string name) { return db.accounts.Find(x => x.name == name); }
    /// <summary>
    /// Digest of name, hash, salt and recovery e-mail. A password reset or a new recovery address
    /// changes it, so a binding computed earlier no longer matches. A missing account gives "".
    /// </summary>
    string RecoveryBinding(Account account)
    {
        return account == null ? "" : GymEmailRecovery.Digest(account.name + "|" + account.hash + "|" + account.salt + "|" + account.recoveryEmail);
    }
    object GymRecoveryAction(string path, Dictionary<string, object> b, Session u)
    {
        // Reports whether recovery mail is usable and shows the signed-in admin's verified
        // address, or "" if none.
        if (path == "/api/recovery/profile")
        {
            Require(u, "admin");
            Account current = RecoveryAccount(u.name);
            return new { ready = GymRecovery.Ready, email = current == null ? "" : current.recoveryEmail ?? "" };
        }
        if (path == "/api/recovery/settings")
        {
            Require(u, "admin");
            var existing = RecoverySettings;
            if (S(b, "save") == "yes")
            {
                var candidate = new GymRecoveryMailSettings
                {
                    enabled = S(b, "enabled") == "true",
                    host = S(b, "host").Trim(),
                    from = S(b, "from").Trim(),
                    username = S(b, "username").Trim(),
                    password = S(b, "password")
                };
                // Only ports 465, 587 and 2525 are accepted. An empty host is allowed while
                // recovery stays disabled, which the check below enforces.
                if (!int.TryParse(S(b, "port"), out candidate.port) || !new[] { 465, 587, 2525 }.Contains(candidate.port)) throw new Exception("Choose SMTP port 465, 587 or 2525.");
                if (candidate.host != "" && (candidate.host.Length > 253 || Uri.CheckHostName(candidate.host) == UriHostNameType.Unknown)) throw new Exception("Enter a valid SMTP host name.");
                if (candidate.from != "") candidate.from = GymEmailRecovery.Email(candidate.from);
                if (candidate.username.Length > 254 || candidate.username.Contains("\r") || candidate.username.Contains("\n") || candidate.password.Length > 512) throw new Exception("Check the SMTP credentials.");
                // A blank password field keeps the stored password, but only when host and
                // username are unchanged and no clear was requested. This stops a saved password
                // from being sent to a different server or user.
                if (candidate.password == "" && candidate.host == existing.host && candidate.username == existing.username && S(b, "clearPassword") != "true") candidate.password = existing.password;
                if (candidate.enabled && (candidate.host == "" || candidate.from == "" || (candidate.username != "" && candidate.password == ""))) throw new Exception("Enter the SMTP host, sender address and required credentials before enabling recovery.");
                db.recoveryMail = candidate;
                // Clears any pending recovery state after the settings change, since the old codes
                // went out through the old configuration.
                GymRecovery.Clear();
                Log(u.name, "Change recovery mail settings", "Windows", candidate.enabled ? "Enabled" : "Disabled");
                Save();
            }
            var configured = RecoverySettings;
            Account current = RecoveryAccount(u.name);
            // The response reports only whether a password is stored, never the password itself.
            return new {
                enabled = configured.enabled,
                host = configured.host,
                from = configured.from,
                username = configured.username,
                port = configured.port,
                hasPassword = configured.password != "",
                ready = GymRecovery.Ready,
                email = current == null ? "" : current.recoveryEmail ?? ""
            };
        }
        // Needs no session, so the sign-in screen can decide whether to offer recovery.
        if (path == "/api/recovery/status") return new { enabled = GymRecovery.Ready };

        string purpose = S(b, "purpose"), email = GymEmailRecovery.Email(S(b, "email"));
        // Enrolment targets the signed-in account. Reset targets the account named in the body,
        // because the user is not signed in.
        var target = RecoveryAccount(purpose == "enroll" && u != null ? u.name : S(b, "name"));
        if (path == "/api/recovery/send")
        {
            if (purpose != "enroll" && purpose != "reset") throw new Exception("Choose verification or password recovery.");
            if (purpose == "enroll")
            {
                Require(u, "admin");
                if (target == null) throw new Exception("Verify recovery email from your Windows Admin account.");
            }
            // For a reset this is true only when the e-mail matches the account's verified
            // address. The response message is the same either way, so it does not show whether
            // the account or address exist.
            bool matchedReset = purpose == "enroll" || (target != null && email == (target.recoveryEmail ?? ""));
            string challenge = GymRecovery.Send(email, purpose, RecoveryBinding(target), matchedReset, DateTime.UtcNow);
            return new { challengeId = challenge, message = purpose == "reset" ? "If the account and email match a verified Admin, a code has been sent." : "Verification code sent. It expires in 10 minutes." };
        }
        if (path == "/api/recovery/enroll")
        {
            Require(u, "admin");
            // Looks the account up again from the session, so the body cannot choose which account
            // gets the address.
            target = RecoveryAccount(u.name);
            if (target == null) throw new Exception("Sign in with your Windows Admin account.");
            // `Consume` returns the address that was verified, and that is the value stored.
            string registered = GymRecovery.Consume(S(b, "challengeId"), email, "enroll", RecoveryBinding(target), S(b, "code"), DateTime.UtcNow);
            target.recoveryEmail = registered;
            GymRecovery.Clear();
            Log(u.name, "Verify recovery email", target.name, "");
            Save();
            return new { email = registered, message = "Recovery email verified." };
        }
        if (path == "/api/recovery/verify-reset")
        {
            if (purpose != "reset" || !GymRecovery.Ready) throw new Exception("Email recovery is disabled.");
            DateTime now = DateTime.UtcNow;
            var binding = RecoveryBinding(target);
            // The code is consumed before the account check. A wrong name or address still uses up
            // the challenge and gets the same generic error.
            GymRecovery.Consume(S(b, "challengeId"), email, "reset", binding, S(b, "code"), now);
            if (target == null || target.recoveryEmail != email) throw new Exception("Invalid or expired verification code.");
            // Returns a token tied to the same binding, so the password form can finish without
            // sending the code again.
            return new { resetToken = GymRecovery.ApproveReset(binding, now) };
        }
        if (path == "/api/recovery/reset")
        {
            string password = S(b, "password"), confirmation = S(b, "confirmation"), resetToken = S(b, "resetToken");
            // The upper limit is `GymRememberedSignInLimit`, and the password must equal the
            // confirmation.
            if (password.Length < 8 || password.Length > GymRememberedSignInLimit || password != confirmation) throw new Exception("Passwords must match and contain 8 to 128 characters.");
            if (purpose != "reset" || !GymRecovery.Ready) throw new Exception("Email recovery is disabled.");
            var binding = RecoveryBinding(target);
            DateTime now = DateTime.UtcNow;
            // Accepts either a fresh code or a token from verify-reset. Both are checked against
            // the binding computed from the current account.
            if (resetToken == "") GymRecovery.Consume(S(b, "challengeId"), email, "reset", binding, S(b, "code"), now);
            else GymRecovery.RequireResetApproval(binding, resetToken, now);
            if (target == null || target.recoveryEmail != email) throw new Exception(resetToken == "" ? "Invalid or expired verification code." : "Password reset verification has expired. Request another code.");
            // `PasswordAccount` is used only to produce a new salt and hash. Role, enabled state,
            // permissions and recovery e-mail stay on the existing account.
            Account updated = PasswordAccount(target.name, password, target.role, target.enabled);
            string oldSalt = target.salt, oldHash = target.hash;
            target.salt = updated.salt; target.hash = updated.hash;
            Log(target.name, "Reset Admin password", target.name, "Verified recovery email");
            // If saving fails, the old salt and hash are restored and the history entry just added
            // by `Log` is removed, so memory matches the file on disk.
            try { Save(); }
            catch { target.salt = oldSalt; target.hash = oldHash; db.history.RemoveAt(db.history.Count - 1); throw; }
            // After a successful reset, remembered sign-ins, open sessions and the failed-attempt
            // counter (kept under the account name) are dropped, so only the new password works.
            ForgetGymRememberedSignIns(target.name);
            foreach (string sid in sessions.Where(x => x.Value.name == target.name).Select(x => x.Key).ToArray()) sessions.Remove(sid);
            failures.Remove(target.name);
            GymRecovery.Clear();
            return new { message = "Password reset. Sign in with your new password." };
        }
        throw new Exception("Unknown recovery action.");
    }
    internal static string[] AccountPermissions(Account account)
    {
        return GymPagePermissions.Effective(account.role, account.permissions);
    }

    /// <summary>
    /// `permissionsExplicit` is true only when the account stores its own list. A null list leaves
    /// the defaults to `GymPagePermissions.Effective`.
    /// </summary>
    internal static Session AccountSession(Account account, DateTime expires)
    {
        return new Session
        {
            name = account.name,
            role = account.role,
            permissions = AccountPermissions(account),
            permissionsExplicit = account.permissions != null,
            expires = expires
        };
    }

    static void RequirePage(Session user, string page)
    {
        if (user == null) throw new Exception("Sign in to continue.");
        if (!GymPagePermissions.Has(user, page)) throw new Exception("Your account does not have permission for this page.");
    }

    /// <summary>
    /// When the body has no `permissions` key, an existing account keeps a copy of its list. A new
    /// "user" account gets search and archive, and other new roles get null, meaning role defaults.
    /// </summary>
    static string[] RequestedPermissions(Dictionary<string, object> body, Account old, string role)
    {
        if (!body.ContainsKey("permissions"))
        {
            return old != null ? (old.permissions == null ? null : old.permissions.ToArray()) :
                (role == "user" ? new[] { "search", "archive" } : null);
        }
        object raw = body["permissions"];
        // A string is rejected even though it is enumerable, because it would otherwise be split
        // into characters.
        if (raw == null || raw is string || !(raw is IEnumerable)) throw new Exception("Page permissions must be a list.");
        var names = ((IEnumerable)raw).Cast<object>().ToArray();
        if (names.Length > GymPagePermissions.Pages.Length || names.Any(x => !(x is string) || !GymPagePermissions.Pages.Contains((string)x, StringComparer.Ordinal)))
            throw new Exception("Select page permissions from the built-in list.");
        var selected = new HashSet<string>(names.Cast<string>(), StringComparer.Ordinal);
        // Repeated names collapse, and the result follows the built-in page order rather than the
        // submitted order.
        return GymPagePermissions.Pages.Where(selected.Contains).ToArray();
    }

    /// <summary>
    /// Returns the value stored in `pagePermissionAuthorized` for the current request. Admins and
    /// `/api/state` return false because no page grant is involved. The mobile-link route returns
    /// true. The other allowed routes return whether the account has an explicit list. Any other
    /// path throws for non-admins.
    /// </summary>
    static bool AuthorizePageOperation(string path, Session user)
    {
        if (user == null) throw new Exception("Sign in to continue.");
        if (user.role == "admin" || path == "/api/state") return false;
        if (path == "/api/member/save" || path == "/api/enrollment/capabilities" || path == "/api/enrollment/collect" || path == "/api/face-photo/upload") RequirePage(user, "add");
        else if (path == "/api/member/suspend")
        {
            if (!GymPagePermissions.CanSuspend(user)) throw new Exception("Your account does not have permission to suspend members.");
        }
        else if (path == "/api/doors/list" || path == "/api/door/open" || path == "/api/door/state") RequirePage(user, "doors");
        else if (path == "/api/archive") RequirePage(user, "archive");
        else if (path == "/api/mobile/link")
        {
            if (!GymPagePermissions.Any(user, "add", "accounting")) throw new Exception("Your account does not have permission to issue receipt account links.");
            return true;
        }
        else throw new Exception("Your account does not have permission for this action.");
        return user.permissionsExplicit;
    }

    object Operation(string path, Dictionary<string, object> body, Session user)
    {
        if (user == null) throw new Exception("Sign in to continue.");
        // Without a licence the state route returns a locked view instead of throwing, so the
        // client can still show the activation screen.
        if (path == "/api/state" && !StudioLicenseAvailable()) return LockedStudioState(user);
        if (path != "/api/license" && !path.StartsWith("/api/update/", StringComparison.Ordinal) && path != "/api/maintenance/backup") RequireStudioLicense();
        // The flag is cleared before and after the call, so a grant never carries over to another
        // request using the same session object.
        user.pagePermissionAuthorized = false;
        try
        {
            user.pagePermissionAuthorized = AuthorizePageOperation(path, user);
            return OperationCore(path, body, user);
        }
        finally { user.pagePermissionAuthorized = false; }
    }

    object SaveStaffAccount(Dictionary<string, object> body, Session user)
    {
        Require(user, "admin");
        string requested = S(body, "name").Trim();
        if (!Regex.IsMatch(requested, "^[A-Za-z0-9._-]{3,32}$")) throw new Exception("Username must contain 3–32 English letters, digits, dots or dashes.");
        // Names are looked up without regard to case. A new account is stored in lower case, so
        // "Front.Desk" becomes "front.desk". An existing account keeps its stored spelling.
        Account existing = db.accounts.Find(a => a.name.Equals(requested, StringComparison.OrdinalIgnoreCase));
        string name = existing == null ? requested.ToLowerInvariant() : existing.name;
        string role = body.ContainsKey("role") ? S(body, "role") : (existing == null ? "user" : existing.role);
        if (!new[] { "admin", "operator", "supervisor", "reading", "user" }.Contains(role)) throw new Exception("Choose a valid role.");
        string enabled = S(body, "enabled");
        if (enabled != "true" && enabled != "false") throw new Exception("Choose Enabled or Disabled.");
        bool active = enabled == "true";
        // Refuses to disable or demote the only enabled admin.
        if (existing != null && existing.role == "admin" && existing.enabled && (!active || role != "admin") && db.accounts.Count(a => a.role == "admin" && a.enabled) == 1)
            throw new Exception("Keep at least one enabled Admin.");

        var permissions = RequestedPermissions(body, existing, role);
        Account replacement;
        // A blank password keeps the existing hash and salt. A new account with a blank password
        // is passed to `PasswordAccount` as it is.
        if (S(body, "password") == "" && existing != null) replacement = new Account { name = name, role = role, enabled = active, hash = existing.hash, salt = existing.salt };
        else replacement = PasswordAccount(name, S(body, "password"), role, active);
        replacement.permissions = permissions;
        // `rememberVersion` is given a new random value on every save.
        replacement.rememberVersion = Random(16);
        if (existing != null)
        {
            // The replacement is a new object, so only the recovery e-mail is copied from the old
            // account. It is appended at the end of the list.
            replacement.recoveryEmail = existing.recoveryEmail;
            db.accounts.Remove(existing);
        }
        db.accounts.Add(replacement);
        // Ends the account's open sessions so the new role and pages take effect at the next
        // sign-in.
        foreach (string sid in sessions.Where(x => x.Value.name == name).Select(x => x.Key).ToArray()) sessions.Remove(sid);
        Log(user.name, "Save user", name, role + " / pages: " + string.Join(",", AccountPermissions(replacement)));
        Save();
        return new { message = "User saved. Updated accounts must sign in again.", permissions = AccountPermissions(replacement), permissionPages = GymPagePermissions.Pages.ToArray() };
    }
    /// <summary>
    /// Returns the stored address only while the licence file still matches the code the address
    /// was issued for. Any read error gives "".
    /// </summary>
    string StudioAssignmentUrl()
    {
        try
        {
            string licenseCode = File.ReadAllText(Path.Combine(folder, "braranix-license.txt")).Trim().ToUpperInvariant();
            return db.online.studioLicenseDigest == TokenDigest(licenseCode) ? db.online.studioUrl : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Asks the licence service for this licence's assigned address. The result, or an error
    /// message, is always stored and saved.
    /// </summary>
    void RefreshStudioAssignment()
    {
        var online = db.online;
        online.studioError = "";
        try
        {
            var status = GymLicenseStatus();
            if (!(bool)status["active"]) throw new InvalidOperationException("Activate BRARANIX GYM on this computer first.");
            string licenseCode = File.ReadAllText(Path.Combine(folder, "braranix-license.txt")).Trim().ToUpperInvariant();
            // The request carries the normalised licence code and this computer's online device
            // identity.
            var request = new { license = licenseCode, deviceId = BraranixMachineLicenseBinding.OnlineDeviceIdentity(folder) };
            var httpRequest = (HttpWebRequest)WebRequest.Create(GymAssignmentAuthority);
            httpRequest.Method = "POST";
            httpRequest.ContentType = "application/json";
            // Redirects are not followed, reading and writing time out after 8 seconds, and any
            // certificate error rejects the connection.
            httpRequest.AllowAutoRedirect = false; httpRequest.Timeout = 8000; httpRequest.ReadWriteTimeout = 8000;
            httpRequest.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == System.Net.Security.SslPolicyErrors.None;
            byte[] bodyBytes = Encoding.UTF8.GetBytes(Json().Serialize(request));
            httpRequest.ContentLength = bodyBytes.Length;
            using (var stream = httpRequest.GetRequestStream()) stream.Write(bodyBytes, 0, bodyBytes.Length);
            Dictionary<string, object> response;
            using (var webResponse = (HttpWebResponse)httpRequest.GetResponse())
            using (var reader = new StreamReader(webResponse.GetResponseStream()))
            {
                // Reads at most 2048 characters. If the 2049-character buffer fills completely,
                // the reply was longer than allowed and is rejected.
                var buffer = new char[2049];
                int length = reader.ReadBlock(buffer, 0, buffer.Length);
                if (length == buffer.Length) throw new InvalidOperationException("License Studio returned an invalid assignment.");
                response = Json().Deserialize<Dictionary<string, object>>(new string(buffer, 0, length));
            }
            object raw;
            // The `assignment` key must be present. A null value means no address is assigned and
            // is stored as an empty URL.
            if (response == null || !response.TryGetValue("assignment", out raw)) throw new InvalidOperationException("License Studio returned an invalid assignment.");
            var assignment = raw as Dictionary<string, object>;
            string url = "";
            if (raw != null)
            {
                if (assignment == null) throw new InvalidOperationException("License Studio returned an invalid assignment.");
                url = S(assignment, "url");
                Uri parsed;
                // The URL must be absolute and sit under the fixed service domain. Rebuilding it
                // from the subdomain slug with `ClubPortalFromSlug` must give exactly the same
                // string, so any extra path, port or query is rejected.
                if (!Uri.TryCreate(url, UriKind.Absolute, out parsed) || !parsed.Host.EndsWith(".gym.vendor.example", StringComparison.Ordinal) || ClubPortalFromSlug(parsed.Host.Substring(0, parsed.Host.Length - ".gym.vendor.example".Length)) != url) throw new InvalidOperationException("License Studio returned an invalid GYM address.");
            }
            online.studioUrl = url;
            online.studioLicenseDigest = TokenDigest(licenseCode);
            online.studioExpires = assignment == null ? "" : S(assignment, "expires");
            online.studioError = assignment == null ? "License Studio has no assigned GYM address for this license." : "";
        }
        catch (WebException webError)
        {
            var failed = webError.Response as HttpWebResponse;
            try
            {
                // A 403 clears the stored address, digest and expiry. Other network errors keep
                // the previous assignment and only record the message.
                if (failed != null && failed.StatusCode == HttpStatusCode.Forbidden)
                {
                    online.studioLicenseDigest = online.studioExpires = online.studioUrl = "";
                    online.studioError = "License Studio could not confirm this GYM license on this computer.";
                }
                else online.studioError = "Could not read the assigned address from License Studio.";
            }
            finally { if (failed != null) failed.Dispose(); }
        }
        catch (InvalidOperationException error) { online.studioError = error.Message; }
        catch { online.studioError = "Could not read the assigned address from License Studio."; }
        Save();
    }

    /// <summary>
    /// Returns the first number from 1001 that is not used by a current or retired member. For
    /// example, members 1001 and 1002 plus retired 1003 give 1004.
    /// </summary>
    string NextMemberId()
    {
        var used = new HashSet<string>(db.members.Select(member => member.id)
                                                 .Concat(db.retiredMemberIds));
        int number = 1001;
        while (used.Contains(number.ToString(CultureInfo.InvariantCulture))) number++;
        return number.ToString(CultureInfo.InvariantCulture);
    }

    object DeleteMember(string id, Session user)
    {
        Require(user, "admin");
        Member member = FindMember(id);
        // The ID is retired before the member is removed, so `NextMemberId` never hands it out
        // again.
        db.retiredMemberIds.Add(member.id);
        db.members.Remove(member);
        Log(user.name, "Delete member", id, member.name);
        Save();
        return new { removed = true };
    }

    /// <summary>
    /// True only for IPv4 loopback (127/8) and the private ranges 10/8, 192.168/16 and 172.16–31.
    /// IPv6 addresses have 16 bytes and always return false.
    /// </summary>
    static bool PrivateAddress(IPAddress ip)
    {
        byte[] raw = ip.GetAddressBytes();
        return raw.Length == 4 && (raw[0] == 127 || raw[0] == 10 ||
            (raw[0] == 192 && raw[1] == 168) ||
            (raw[0] == 172 && raw[1] >= 16 && raw[1] <= 31));
    }
    string LanAddress()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(
                n => n.OperationalStatus == OperationalStatus.Up &&
                     n.NetworkInterfaceType != NetworkInterfaceType.Loopback).SelectMany(
                     n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address).Where(
                     a => a.AddressFamily == AddressFamily.InterNetwork &&
                          PrivateAddress(a) && !IPAddress.IsLoopback(a)).Select(
                          a => a.ToString()).FirstOrDefault() ?? "127.0.0.1";
        }
        catch { return "127.0.0.1"; }
    }
    string MobileOrigin()
    {
        return "http://" + LanAddress() + ":" + (Port + 1);
    }
    /// <summary>
    /// Prefers the verified athlete URL. Otherwise both stored URLs must be HTTPS on port 443 of
    /// the fixed service host, and the login URL must have no user info or fragment. If any check
    /// fails, null means no online address.
    /// </summary>
    string OnlineMemberAddress()
    {
        if (!string.IsNullOrEmpty(db.online.verifiedAthleteUrl)) return db.online.verifiedAthleteUrl;
        Uri adminUrl, login;
        if (!Uri.TryCreate(db.online.url, UriKind.Absolute, out adminUrl) || !Uri.TryCreate(db.online.loginUrl, UriKind.Absolute, out login) || adminUrl.Scheme != "https" || adminUrl.Host != "gym-service.example" || adminUrl.Port != 443 || login.Scheme != "https" || login.Host != adminUrl.Host || login.Port != 443 || login.UserInfo != "" || login.Fragment != "") return null;
        string site = "";
        // Reads `site` from the login URL's query, and the last one wins. For "?a=1&site=north-1"
        // the site is "north-1", which must then pass the 1–32 character pattern.
        foreach (var part in login.Query.TrimStart('?').Split('&'))
        {
            int mark = part.IndexOf('=');
            if (mark > 0 && Uri.UnescapeDataString(part.Substring(0, mark)) == "site") site = Uri.UnescapeDataString(part.Substring(mark + 1));
        }
        if (!Regex.IsMatch(site, "^[A-Za-z0-9_-]{1,32}$")) return null;
        return adminUrl.GetLeftPart(UriPartial.Authority) + "/member/?v=4&site=" + Uri.EscapeDataString(site);
    }
    string MemberMobileLink(Member m, string language = "")
    {
        // The token is created on the first link request and saved at once, so later links reuse
        // it.
        if (string.IsNullOrEmpty(m.mobileToken)) { m.mobileToken = Random(32); Save(); }
        string baseUrl = MobileOrigin() + "/?v=3", club = "";
        if (db.online != null && db.online.enabled && OnlineLicensed())
        {
            string online = OnlineMemberAddress();
            if (online != null)
            {
                // Synchronises before printing, then checks the licence again, because the sync
                // can change it.
                OnlineSync();
                if (OnlineLicensed())
                {
                    // Print a member-only address once the online roster is current.
                    if (db.online.lastError != "" || db.online.syncedTokens == null ||
                        !db.online.syncedTokens.ContainsKey(m.id) ||
                        db.online.syncedTokens[m.id] != TokenDigest(m.mobileToken))
                        throw new Exception("Online account is not synchronized yet. Check Settings → Online before printing the QR.");
                    baseUrl = online; club = "&club=" + db.online.tenantId;
                }
            }
        }
        // The token is placed after "#", so browsers do not send it in the page request.
        // Unsupported languages fall back to "en".
        return baseUrl + "#token=" + m.mobileToken + "&member=" + Uri.EscapeDataString(m.id) +
               "&name=" + Uri.EscapeDataString(m.name) + club + "&lang=" +
               (new[] { "en", "fa", "ar", "ckb" }.Contains(language) ? language : "en");
    }
    /// <summary>
    /// Reports the online origin when online mode is enabled and licensed, and the LAN origin
    /// otherwise.
    /// </summary>
    object MobileConfig()
    {
        return new {
            enabled = db.mobile.enabled,
            notifications = db.online != null && db.online.enabled && OnlineLicensed() && db.online.pushEnabled,
            pushReady = db.online != null && db.online.pushReady,
            origin = db.online != null && db.online.enabled && OnlineLicensed() ? db.online.url : MobileOrigin(),
            online = db.online != null && db.online.enabled && OnlineLicensed(), port = Port + 1,
            running = mobileListener != null, error = mobileFailure,
            https = (db.online != null && db.online.enabled && OnlineLicensed() ? db.online.url : MobileOrigin()).StartsWith("https://"),
            notice = "Local accounts work without internet. Background push and full mobile installation need a valid HTTPS origin and a configured push service. Notifications are configured in the online panel."
        };
    }
    /// <summary>
    /// Fills in missing mobile options and visit records, then listens on every interface on `Port
    /// + 1` and accepts connections on a background task. If binding fails, the listener is set to
    /// null and the reason is recorded for `MobileConfig`.
    /// </summary>
    void StartMobile()
    {
        if (db.mobile == null) db.mobile = new MobileOptions();
        if (db.visits == null) db.visits = new List<VisitRecord>();
        try { mobileListener = new TcpListener(IPAddress.Any, Port + 1); mobileListener.Start(); Task.Run(() => AcceptMobile()); }
        catch { mobileListener = null; mobileFailure = "Mobile port is unavailable. Check for another running instance."; }
    }
}

/*
 * Issues six-digit one-time codes for email recovery and checks them, then hands out short-lived
 * password-reset approvals. Send normalises the address, applies throttling and stores a Challenge
 * under a random token. It then emails the code itself or asks the desktop relay to issue one.
 * Consume later matches the token, address, purpose, binding and code, and deletes the challenge
 * once it succeeds. ApproveReset stores a hashed five-minute token per binding, which
 * RequireResetApproval checks. All state lives in dictionaries and a queue on this instance, so it
 * is lost on restart, and Clear drops pending challenges and approvals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
sealed class GymEmailRecovery
{
    /// <summary>
    /// Exactly one of hash and remoteId is filled. hash is the SHA-256 of the token plus a code
    /// generated here, and remoteId marks a relay-issued code. Consume picks its check by whether
    /// remoteId is set.
    /// </summary>
    private sealed class Challenge { public string email, purpose, binding, hash, remoteId; public DateTime expires; public int attempts; }
    private sealed class ResetApproval { public string tokenHash; public DateTime expires; }
    private readonly Func<GymRecoveryMailSettings> settings;
    internal Action<string, string> SenderOverride;
    private readonly Dictionary<string, Challenge> challenges = new Dictionary<string, Challenge>();
    private readonly Dictionary<string, ResetApproval> resetApprovals = new Dictionary<string, ResetApproval>();
    /// <summary>
    /// Keyed by the normalised address, and holds the last send time for the 60-second per-address
    /// cooldown.
    /// </summary>
    private readonly Dictionary<string, DateTime> sent = new Dictionary<string, DateTime>();
    /// <summary>
    /// Holds send times from the past hour, giving an overall cap of ten requests per hour.
    /// </summary>
    private readonly Queue<DateTime> requests = new Queue<DateTime>();
    internal Func<string, string, string> RequestDesktopCode = DesktopRecoveryRelay.RequestDesktopCode;
    internal Action<string, string, string, string> VerifyDesktopCode =
        DesktopRecoveryRelay.VerifyDesktopCode;
    internal GymEmailRecovery(Func<GymRecoveryMailSettings> settings) { this.settings = settings; }
    internal static string Email(string value)
    {
        var text = (value ?? "").Trim();
        if (text.Length > 254 || text.Any(c => c > 127) || text.Contains("\r") || text.Contains("\n")) throw new Exception("Enter a valid email address.");
        try { var address = new MailAddress(text); if (address.Address != text || text.IndexOf('@') < 1) throw new Exception(); return text.ToLowerInvariant(); }
        catch { throw new Exception("Enter a valid email address."); }
    }
    internal bool Ready { get { return true; } }
    /// <summary>
    /// A username without a password disqualifies SMTP, and Send then falls back to the desktop
    /// relay.
    /// </summary>
    static bool UseConfiguredSmtp(GymRecoveryMailSettings s)
    {
        return s.enabled && s.host != "" && s.from != "" &&
            (s.username == "" || s.password != "");
    }
    internal static string Digest(string value)
    { using (var hash = SHA256.Create()) return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(value))); }
    /// <summary>
    /// Never stops at the first difference: the length difference and every byte XOR are ORed
    /// together, so the result is zero only for identical byte arrays.
    /// </summary>
    static bool Same(string a, string b) { var l = Encoding.UTF8.GetBytes(a); var r = Encoding.UTF8.GetBytes(b); var x = l.Length ^ r.Length; for (var i = 0; i < Math.Min(l.Length, r.Length); i++) x |= l[i] ^ r[i]; return x == 0; }
    internal string Send(string email, string purpose, string binding, bool eligible, DateTime now)
    {
        email = Email(email);
        foreach (var id in challenges.Where(x => x.Value.expires <= now).Select(x => x.Key).ToArray()) challenges.Remove(id);
        while (requests.Count > 0 && requests.Peek() <= now.AddHours(-1)) requests.Dequeue();
        // The throttle check runs before the earlier challenge for this address and purpose is
        // deleted, so a throttled request leaves the previous code usable.
        DateTime last; if (requests.Count >= 10 || (sent.TryGetValue(email, out last) && last > now.AddSeconds(-60))) throw new Exception("Please wait before requesting another code.");
        foreach (var id in challenges.Where(x => x.Value.email == email && x.Value.purpose == purpose).Select(x => x.Key).ToArray()) challenges.Remove(id);
        requests.Enqueue(now); sent[email] = now;
        // 64 hex characters from two GUIDs, used both as the challenge key and, for local codes,
        // as a prefix in the hash.
        var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        // An ineligible request is still counted for throttling and returns a token, but no
        // challenge is stored, so any Consume with this token fails.
        if (!eligible) return token;
        var configured = settings();
        if (SenderOverride == null && !UseConfiguredSmtp(configured))
        {
            var remoteId = RequestDesktopCode(email, purpose);
            challenges[token] = new Challenge {
                email = email, purpose = purpose, binding = binding,
                remoteId = remoteId, expires = now.AddMinutes(10)
            };
            return token;
        }
        // 4294000000 is 4294 × 1000000, so accepting only values below it makes every remainder
        // equally likely. For example, 4293123456 gives "123456". If sending fails, the challenge
        // is removed.
        var bytes = new byte[4]; using (var rng = RandomNumberGenerator.Create()) { uint value; do { rng.GetBytes(bytes); value = BitConverter.ToUInt32(bytes, 0); } while (value >= 4294000000u); var code = (value % 1000000u).ToString("D6"); challenges[token] = new Challenge { email = email, purpose = purpose, binding = binding, hash = Digest(token + code), expires = now.AddMinutes(10) }; try { if (SenderOverride != null) SenderOverride(email, code); else GymRecoverySmtp.Send(configured, email, code); } catch { challenges.Remove(token); throw new Exception("Verification email could not be sent. Check the SMTP settings and Internet connection."); } }
        return token;
    }
    internal string Consume(string id, string email, string purpose, string binding, string code, DateTime now)
    {
        email = Email(email);
        Challenge challenge;
        if (!challenges.TryGetValue(id ?? "", out challenge)) throw new Exception("Invalid or expired verification code.");
        // Counted before any check, so a sixth attempt is always refused and the challenge is
        // deleted.
        challenge.attempts++;
        if (challenge.expires <= now || challenge.attempts > 5) { challenges.Remove(id); throw new Exception("Invalid or expired verification code."); }
        var ok = challenge.email == email && challenge.purpose == purpose &&
            challenge.binding == binding && code != null && code.Length == 6 &&
            code.All(ch => ch >= '0' && ch <= '9');
        if (ok && challenge.remoteId != null)
        {
            try { VerifyDesktopCode(challenge.remoteId, email, purpose, code); }
            catch (DesktopRecoveryCodeRejectedException) { ok = false; }
            catch (DesktopRecoveryRelayException) { challenge.attempts--; throw; }
        }
        else if (ok) ok = Same(challenge.hash, Digest(id + code));
        // A fifth wrong code deletes the challenge at once.
        if (!ok) { if (challenge.attempts >= 5) challenges.Remove(id); throw new Exception("Invalid or expired verification code."); }
        challenges.Remove(id);
        return email;
    }
    internal string ApproveReset(string binding, DateTime now)
    {
        foreach (var old in resetApprovals.Where(x => x.Value.expires <= now).Select(x => x.Key).ToArray()) resetApprovals.Remove(old);
        var bytes = new byte[32]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        // 32 random bytes always encode to 44 Base64 characters, which is the only length
        // RequireResetApproval accepts.
        var token = Convert.ToBase64String(bytes);
        // Only one approval is kept per binding, and a new one replaces any older one.
        resetApprovals[binding] = new ResetApproval { tokenHash = Digest(token), expires = now.AddMinutes(5) };
        return token;
    }
    internal void RequireResetApproval(string binding, string token, DateTime now)
    {
        ResetApproval x; if (!resetApprovals.TryGetValue(binding, out x) || x.expires <= now || token.Length != 44 || !Same(x.tokenHash, Digest(token))) throw new Exception("Password reset verification has expired. Request another code.");
    }
    internal void Clear() { challenges.Clear(); resetApprovals.Clear(); }
}

/*
 * Activates a licence code once against an online service and then checks it offline on later
 * runs. Check serializes work per folder with a named mutex. It derives a device id by hashing the
 * Windows machine GUID together with one chosen physical adapter address. It then either loads a
 * cached receipt protected by DPAPI or posts an activation request and wraps the signed reply.
 * Verify checks the receipt's key id, its RSA signature, and the payload's product, licence hash,
 * device and dates. Only after that succeeds are the adapter choice and the receipt written back,
 * each through a temporary-file replace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using System.Web.Script.Serialization;

public static class BraranixMachineLicenseBinding
{
    public const string Authority = "https://license.vendor.example/activation-api.php";
    /// <summary>
    /// Verify compares this value with both the receipt's keyId and a hash computed from
    /// PinnedModulus and PinnedExponent, so all three constants must change together.
    /// </summary>
    public const string PinnedKeyId = "20d16421836283afe037b678d4cf55461fd98a69254dc0a3ff530e5bfad349be";
    public const string PinnedModulus = "nPabhThwQCZ2WWKL6Me9rw2JBiYcRj7GD4pE/KyxB5UcG5XQkVOHd3jhu/sDcWJyZ/32S4lrUNNRSvqnHHugu/woAhXGCr8sNWQgSSc3op8Y77XQSZU1BqCEaqjUh2mL3DvtEFwFGk0mcDtS/KrpvLgCCRvUUyvnF/9dpR5EYlnMQaHO3jMABraPy+b3C/2a6HvMTwlrQ+uZxv7+m+t1EuCyIgMvwz+qNtERwJnSKT8AfFvoahX08UFa0mm+GXJU8iXcBZPvFEtF581q5WVxQ7l2VC+LJNyVZHd64ff8A/bJlZtPiQ8ujNZuZgTP+iM4a2Fq8ylMJtiLrVU76CKsplwf+1I7X3sleH0viXXqZILQGlq4ADEv+Gq8LDsRMlv+3Hf7W8bISGmaUbM2bA3fJ5CsD6oI50RsvmMDUcjqHs49luk7iMDE0y3ZkPrSbhSkrRO7J0954/2PRIGMZFHaqEitZoWiCYEPzOLzD/6amPOEHBq6//3tiCQ30eDWHYX/";
    public const string PinnedExponent = "AQAB";
    static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Throws on invalid UTF-8 instead of substituting characters, and writes no byte order mark.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

    static string Hash(byte[] value)
    {
        // Produces lower-case hex, 64 characters long, which is the form in which key ids, licence
        // hashes and device ids are compared.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "").ToLowerInvariant();
    }
    static string TextHash(string value) { return Hash(Encoding.UTF8.GetBytes(value)); }
    /// <summary>
    /// Creates a fresh serializer for each use, limited to 64 × 1024 characters of JSON and 16
    /// levels of nesting.
    /// </summary>
    static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 64 * 1024, RecursionLimit = 16 }; }

    public sealed class Grant
    {
        public DateTime ActivatedAt;
        public DateTime? ExpiresAt;
        public string DeviceId;
    }

    /// <summary>
    /// Decoded grant file: the format version, the serialized signed envelope, and the latest Unix
    /// time seen, which is used to reject a clock that has moved backward.
    /// </summary>
    sealed class Cache
    {
        public int v;
        public string envelope;
        public long last;
    }

    /// <summary>
    /// Returns whole Unix seconds rounded down. The arithmetic is checked, so an out-of-range date
    /// throws instead of wrapping.
    /// </summary>
    static long Unix(DateTime value) { return checked((long)Math.Floor((value.ToUniversalTime() - Epoch).TotalSeconds)); }

    /// <summary>
    /// DPAPI entropy ties each protected blob to its purpose. An adapter file cannot be unprotected
    /// as a grant file, and a grant cannot be unprotected under another product or code.
    /// </summary>
    static byte[] Entropy(string purpose) { return Encoding.UTF8.GetBytes("BRARANIX-machine-binding-v1:" + purpose); }

    /// <summary>
    /// Writes to a temporary file in the same folder, then replaces the target and keeps the
    /// previous contents as ".bak". If there is no target, the temporary file is moved into place.
    /// The temporary file is deleted whatever happens.
    /// </summary>
    static void Atomic(string path, byte[] bytes)
    {
        string temporary = Path.Combine(Path.GetDirectoryName(path), ".binding-write.tmp");
        try
        {
            File.WriteAllBytes(temporary, bytes);
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
            else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    static string NormalizeMac(string value)
    {
        // Strips colons and dashes and upper-cases the result, so "00-1a-2b-3c-4d-5e" becomes
        // "001A2B3C4D5E". All-zero and all-F addresses are refused.
        value = (value ?? "").Replace(":", "").Replace("-", "").Trim().ToUpperInvariant();
        if (!Regex.IsMatch(value, "^[0-9A-F]{12}$") || value == "000000000000" || value == "FFFFFFFFFFFF") return null;
        // A set low bit in the first byte marks a multicast address, which is rejected. For
        // "011A2B3C4D5E", 0x01 & 1 is 1, so null is returned.
        if ((Convert.ToByte(value.Substring(0, 2), 16) & 1) != 0) return null;
        return value;
    }

    static string MachineGuid()
    {
        // Reads from the 64-bit registry view even in a 32-bit process. The value is trimmed and
        // lower-cased so the device hash stays stable; a missing, unparsable or empty GUID throws.
        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
        {
            string value = key == null ? null : key.GetValue("MachineGuid") as string;
            Guid guid;
            if (value == null || !Guid.TryParse(value.Trim(), out guid) || guid == Guid.Empty)
                throw new Exception("Cannot read this Windows computer identity. Contact BRARANIX.");
            return value.Trim().ToLowerInvariant();
        }
    }

    /// <summary>
    /// An adapter counts as physical only if all of these hold: its type is one of the listed
    /// Ethernet or Wi-Fi kinds, its description contains none of the excluded words, and its
    /// network class registry entry (matched by NetCfgInstanceId, ignoring braces) names a PCI,
    /// USB, PCMCIA or SD device.
    /// </summary>
    static bool PhysicalAdapter(NetworkInterface adapter)
    {
        if (adapter.NetworkInterfaceType != NetworkInterfaceType.Ethernet && adapter.NetworkInterfaceType != NetworkInterfaceType.Wireless80211
            && adapter.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet && adapter.NetworkInterfaceType != NetworkInterfaceType.FastEthernetFx
            && adapter.NetworkInterfaceType != NetworkInterfaceType.FastEthernetT) return false;
        string description = (adapter.Description ?? "").ToLowerInvariant();
        string[] excluded = { "virtual", "vmware", "hyper-v", "vethernet", "loopback", "tunnel", "tap-", "wireguard", "zerotier", "tailscale", "openvpn", "wan miniport", "ndiswan", "bluetooth" };
        foreach (string item in excluded) if (description.Contains(item)) return false;
        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey classes = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}"))
        {
            if (classes == null) return false;
            foreach (string subKeyName in classes.GetSubKeyNames())
            {
                // Only four-digit subkeys are device entries; any other subkey is skipped.
                if (!Regex.IsMatch(subKeyName, "^[0-9]{4}$")) continue;
                using (RegistryKey device = classes.OpenSubKey(subKeyName))
                {
                    if (device == null || !string.Equals((device.GetValue("NetCfgInstanceId") as string ?? "").Trim('{','}'), adapter.Id.Trim('{','}'), StringComparison.OrdinalIgnoreCase)) continue;
                    string instance = (device.GetValue("PnPInstanceId") as string ?? "").ToUpperInvariant();
                    // Falls back to MatchingDeviceId when PnPInstanceId is empty.
                    if (instance.Length == 0) instance = (device.GetValue("MatchingDeviceId") as string ?? "").ToUpperInvariant();
                    return instance.StartsWith(@"PCI\", StringComparison.Ordinal) || instance.StartsWith(@"USB\", StringComparison.Ordinal) || instance.StartsWith(@"PCMCIA\", StringComparison.Ordinal) || instance.StartsWith(@"SD\", StringComparison.Ordinal);
                }
            }
        }
        // An adapter with no matching registry entry is not counted as physical.
        return false;
    }

    static List<string> Macs()
    {
        // Ordinal sorting gives a stable order and removes duplicates, so index 0 names the same
        // adapter on every run while the adapters stay the same.
        SortedSet<string> values = new SortedSet<string>(StringComparer.Ordinal);
        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                if (!PhysicalAdapter(adapter)) continue;
                string mac = NormalizeMac(adapter.GetPhysicalAddress().ToString());
                if (mac != null) values.Add(mac);
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
        }
        return new List<string>(values);
    }

    /// <summary>
    /// Returns the saved adapter address when a selection file exists, and requires that the
    /// adapter is still present. With no saved file, it returns the lowest current address. It
    /// refuses when grant files already exist, because a device id built from a different adapter
    /// would not match their receipts.
    /// </summary>
    static string Selected(string folder)
    {
        List<string> macs = Macs();
        if (macs.Count == 0) throw new Exception("No physical network adapter identity is available. Contact BRARANIX.");
        string file = Path.Combine(folder, "machine-selected-adapter.bin");
        if (File.Exists(file))
        {
            SelectedMac selected;
            try
            {
                // The file must decrypt for the current Windows user with the "adapter" entropy
                // and must hold exactly the fields v and mac.
                Dictionary<string, object> value = Object(StrictUtf8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy("adapter"), DataProtectionScope.CurrentUser)), "v", "mac");
                selected = new SelectedMac { v = checked((int)Integer(value, "v")), mac = StringField(value, "mac") };
            }
            catch { throw new Exception("Cannot read this computer's saved license identity. Contact BRARANIX."); }
            // The saved address must already be in normalized form and must be among the current
            // physical adapters.
            if (selected == null || selected.v != 1 || NormalizeMac(selected.mac) != selected.mac || !macs.Contains(selected.mac))
                throw new Exception("The network adapter used for this license is missing. Contact BRARANIX to move the license.");
            return selected.mac;
        }
        string grantFolder = Path.Combine(folder, "machine-grants");
        if (Directory.Exists(grantFolder) && Directory.GetFiles(grantFolder, "*.bin").Length > 0)
            throw new Exception("This computer's saved license identity is missing. Contact BRARANIX.");
        return macs[0];
    }

    /// <summary>
    /// Gives other code in the assembly the same device id that Check computes.
    /// </summary>
    internal static string OnlineDeviceIdentity(string folder) { return Identity(folder); }
    static string Identity(string folder)
    {
        string guid = MachineGuid();
        if (string.IsNullOrWhiteSpace(guid)) throw new Exception("Cannot read this Windows computer identity. Contact BRARANIX.");
        // The device id is the SHA-256 of a fixed prefix, the machine GUID and the adapter
        // address, joined by newlines.
        return TextHash("BRARANIX-machine-v1\n" + guid + "\n" + Selected(folder));
    }

    sealed class SelectedMac { public int v; public string mac; }

    static byte[] Url64(string text)
    {
        // Accepts only unpadded base64url text of up to 32 × 1024 characters.
        if (text == null || text.Length == 0 || text.Length > 32 * 1024 || !Regex.IsMatch(text, "^[A-Za-z0-9_-]+$")) throw new Exception("Invalid signed activation receipt.");
        string converted = text.Replace('-', '+').Replace('_', '/');
        while (converted.Length % 4 != 0) converted += "=";
        byte[] bytes = Convert.FromBase64String(converted);
        // Re-encoding must reproduce the input exactly, so any alternate spelling of the same
        // bytes is rejected.
        if (Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_') != text) throw new Exception("Invalid signed activation receipt.");
        return bytes;
    }
    /// <summary>
    /// Requires a JSON object with exactly the named keys, no more and no fewer.
    /// </summary>
    static Dictionary<string, object> Object(string text, params string[] fields)
    {
        Dictionary<string, object> value = Json().DeserializeObject(text) as Dictionary<string, object>;
        if (value == null || value.Count != fields.Length) throw new Exception("Invalid signed activation receipt fields.");
        foreach (string field in fields) if (!value.ContainsKey(field)) throw new Exception("Invalid signed activation receipt fields.");
        return value;
    }
    static string StringField(Dictionary<string, object> value, string key)
    {
        string result = value[key] as string;
        if (result == null) throw new Exception("Invalid signed activation receipt value.");
        return result;
    }
    /// <summary>
    /// Whole numbers come back from the serializer as int or long; any other type, such as a string
    /// or a fraction, throws.
    /// </summary>
    static long Integer(Dictionary<string, object> value, string key)
    {
        object raw = value[key];
        if (raw is int) return (int)raw;
        if (raw is long) return (long)raw;
        throw new Exception("Invalid signed activation receipt date.");
    }
    static byte[] Join(params byte[][] parts)
    {
        using (MemoryStream stream = new MemoryStream())
        {
            foreach (byte[] part in parts) stream.Write(part, 0, part.Length);
            return stream.ToArray();
        }
    }
    /// <summary>
    /// Encodes a DER tag-length-value. A length under 128 takes one byte; a longer one takes 0x80
    /// plus the byte count, followed by big-endian length bytes. For example, 300 content bytes
    /// give the length bytes 82 01 2C.
    /// </summary>
    static byte[] Der(byte tag, byte[] content)
    {
        List<byte> length = new List<byte>();
        if (content.Length < 128) length.Add((byte)content.Length);
        else
        {
            int n = content.Length;
            List<byte> digits = new List<byte>();
            while (n > 0) { digits.Insert(0, (byte)(n & 0xFF)); n >>= 8; }
            length.Add((byte)(0x80 | digits.Count));
            length.AddRange(digits);
        }
        return Join(new byte[] { tag }, length.ToArray(), content);
    }
    /// <summary>
    /// Strips leading zero bytes (keeping at least one) and prepends a zero when the top bit is
    /// set, so the value stays positive; a first byte of 0x9C gains a leading 00.
    /// </summary>
    static byte[] DerInteger(byte[] value)
    {
        int offset = 0;
        while (offset < value.Length - 1 && value[offset] == 0) offset++;
        byte[] n = new byte[value.Length - offset];
        Buffer.BlockCopy(value, offset, n, 0, n.Length);
        if ((n[0] & 0x80) != 0) n = Join(new byte[] { 0 }, n);
        return Der(0x02, n);
    }
    /// <summary>
    /// Wraps the modulus and exponent in a DER sequence, places it in a bit string after the fixed
    /// algorithm bytes, and hashes the whole structure to get a 64-hex key id.
    /// </summary>
    static string KeyId(byte[] modulus, byte[] exponent)
    {
        byte[] p = Der(0x30, Join(DerInteger(modulus), DerInteger(exponent)));
        byte[] oid = { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };
        // The 0 byte before the sequence is the bit string's count of unused bits.
        return Hash(Der(0x30, Join(oid, Der(0x03, Join(new byte[] { 0 }, p)))));
    }

    /// <summary>
    /// Checks run in order: the key id, the base64url fields, the pinned key, the signature over
    /// the raw payload bytes, and then the payload fields and dates. Any failure throws, so a
    /// returned Grant means every check passed.
    /// </summary>
    static Grant Verify(string envelope, string code, string product, string device, int days, DateTime now)
    {
        string expected = PinnedKeyId;
        if (!Regex.IsMatch(expected, "^[a-f0-9]{64}$")) throw new Exception("This build has no pinned activation authority key. Obtain a protected BRARANIX build.");
        string modulusText = PinnedModulus, exponentText = PinnedExponent;
        Dictionary<string, object> receipt = Object(envelope, "payload", "signature", "keyId");
        if (StringField(receipt, "keyId") != expected) throw new Exception("The activation receipt uses an unknown BRARANIX signing key.");
        byte[] payload = Url64(StringField(receipt, "payload")), signature = Url64(StringField(receipt, "signature"));
        byte[] modulus = Convert.FromBase64String(modulusText), exponent = Convert.FromBase64String(exponentText);
        // Requires a modulus of at least 256 bytes, and requires the pinned components to hash to
        // the pinned id.
        if (modulus.Length < 256 || KeyId(modulus, exponent) != expected) throw new Exception("This build has an invalid activation authority key.");
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false; rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
            // Verifies a PKCS#1 v1.5 SHA-256 signature over the payload exactly as received,
            // before the payload is parsed.
            if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new Exception("The BRARANIX activation receipt signature is invalid.");
        }
        Dictionary<string, object> value = Object(StrictUtf8.GetString(payload), "v", "product", "licenseHash", "deviceId", "activationId", "issuedAt", "activatedAt", "expiresAt");
        // The licence hash is compared against the trimmed, upper-cased code, which is the same
        // normalization Check applies. The activationId must be 32 lower-case hex digits.
        if (Integer(value, "v") != 1 || StringField(value, "product") != product || StringField(value, "licenseHash") != TextHash(code.Trim().ToUpperInvariant()) || StringField(value, "deviceId") != device || !Regex.IsMatch(StringField(value, "activationId"), "^[a-f0-9]{32}$")) throw new Exception("This activation receipt belongs to another license or computer.");
        long issued = Integer(value, "issuedAt"), activated = Integer(value, "activatedAt"), current = Unix(now);
        long? expires = value["expiresAt"] == null ? null : new long?(Integer(value, "expiresAt"));
        // All dates are Unix seconds. Activation may not precede a fixed floor or come after
        // issue, and neither time may be more than 120 seconds ahead of now. A days value of 0
        // means there must be no expiry; otherwise expiresAt must equal activatedAt plus days ×
        // 86400, so 30 days adds 2592000.
        if (activated < 946684800 || activated > issued || issued > current + 120 || activated > current + 120 || days < 0 || days > 9999 ||
            (days == 0 ? expires != null : expires == null || expires.Value != checked(activated + days * 86400L))) throw new Exception("The activation receipt validity is inconsistent with this license.");
        // Expiry is exclusive: at exactly expiresAt, the licence is already treated as expired.
        if (expires != null && current >= expires.Value) throw new Exception("This BRARANIX license has expired. Enter a new activation code.");
        return new Grant { ActivatedAt = Epoch.AddSeconds(activated), ExpiresAt = expires == null ? (DateTime?)null : Epoch.AddSeconds(expires.Value), DeviceId = device };
    }

    /// <summary>
    /// Posts the request with 15-second timeouts and no redirects, after adding TLS 1.2 to the
    /// allowed protocols. The certificate callback accepts only connections with no policy errors.
    /// </summary>
    static string Register(string request)
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest http = (HttpWebRequest)WebRequest.Create(Authority);
        http.Method = "POST"; http.ContentType = "application/json"; http.Timeout = 15000; http.ReadWriteTimeout = 15000; http.AllowAutoRedirect = false;
        http.ServerCertificateValidationCallback = delegate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors) { return errors == System.Net.Security.SslPolicyErrors.None; };
        byte[] bytes = StrictUtf8.GetBytes(request); http.ContentLength = bytes.Length;
        try
        {
            using (Stream stream = http.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            using (HttpWebResponse response = (HttpWebResponse)http.GetResponse()) return ReadResponse(response);
        }
        catch (WebException ex)
        {
            // The body of an error response is read, under the same 64 KB limit, to look for the
            // device-mismatch code. That code produces its own message; any other error, or a body
            // that cannot be parsed, produces the generic connection message.
            HttpWebResponse response = ex.Response as HttpWebResponse;
            try
            {
                if (response != null)
                {
                    string body = ReadResponse(response);
                    try
                    {
                        Dictionary<string, object> value = Json().DeserializeObject(body) as Dictionary<string, object>;
                        if (value != null && value.ContainsKey("code") && (value["code"] as string) == "license_device_mismatch")
                            throw new InvalidOperationException("This activation code is already linked to another computer. Contact BRARANIX.");
                    }
                    catch (InvalidOperationException)
                    {
                        // Rethrows so the catch-all below cannot swallow the mismatch message.
                        throw;
                    }
                    catch { }
                }
                throw new Exception("Cannot register this license with BRARANIX. Check the Internet connection and Windows time, then try again.");
            }
            finally { if (response != null) response.Dispose(); }
        }
    }
    /// <summary>
    /// Reads in 4 KB chunks and throws as soon as the total would exceed 64 × 1024 bytes, so an
    /// oversized reply is never fully buffered. The bytes must be valid UTF-8.
    /// </summary>
    static string ReadResponse(HttpWebResponse response)
    {
        using (Stream stream = response.GetResponseStream())
        using (MemoryStream buffer = new MemoryStream())
        {
            byte[] chunk = new byte[4096]; int count;
            while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                if (buffer.Length + count > 64 * 1024) throw new Exception("The activation service returned an invalid response.");
                buffer.Write(chunk, 0, count);
            }
            return StrictUtf8.GetString(buffer.ToArray());
        }
    }

    /// <summary>
    /// Returns a Grant only after the receipt verifies. When activate is false and no receipt is
    /// cached, it throws instead of going online. A legacyActivatedAt value, if given, is sent with
    /// the request as Unix seconds.
    /// </summary>
    public static Grant Check(string code, string product, string folder, int days, bool activate, DateTime now, DateTime? legacyActivatedAt)
    {
        code = (code ?? "").Trim().ToUpperInvariant();
        folder = Path.GetFullPath(folder); Directory.CreateDirectory(folder);
        // The lock name is derived from the upper-cased full folder path, so every process in this
        // session that uses the same folder waits on one lock, for up to 20 seconds.
        string lockName = "Local\\BRARANIX-Machine-License-" + TextHash(folder.ToUpperInvariant()); bool locked = false;
        using (Mutex mutex = new Mutex(false, lockName))
        {
            try
            {
                try { locked = mutex.WaitOne(20000); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked) throw new Exception("License registration is busy. Try again.");
                string mac = Selected(folder), guid = MachineGuid();
                if (string.IsNullOrWhiteSpace(guid)) throw new Exception("Cannot read this Windows computer identity. Contact BRARANIX.");
                string device = TextHash("BRARANIX-machine-v1\n" + guid + "\n" + mac);
                // The grant file name is the first 32 hex characters of the hash of product and
                // code, so each product and code pair gets its own file.
                string grantFolder = Path.Combine(folder, "machine-grants"), file = Path.Combine(grantFolder, TextHash(product + "\n" + code).Substring(0, 32) + ".bin");
                Cache cache = null;
                if (File.Exists(file))
                {
                    try
                    {
                        Dictionary<string, object> value = Object(StrictUtf8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy(product + ":" + code), DataProtectionScope.CurrentUser)), "v", "envelope", "last");
                        cache = new Cache { v = checked((int)Integer(value, "v")), envelope = StringField(value, "envelope"), last = Integer(value, "last") };
                    }
                    catch { throw new Exception("Cannot read this computer's signed activation receipt. Contact BRARANIX."); }
                    // The saved last-seen time rejects a clock set more than 120 seconds before
                    // the latest successful check; the floor rejects implausible stored values.
                    if (cache == null || cache.v != 1 || cache.last < 946684800 || Unix(now) < cache.last - 120) throw new Exception("Activation history or Windows clock is invalid.");
                }
                else
                {
                    if (!activate) throw new Exception("Connect to the Internet and submit your BRARANIX GYM activation code once on this computer.");
                    // The request carries the device id and a SHA-256 of the adapter address, not
                    // the address itself.
                    Dictionary<string, object> body = new Dictionary<string, object> { { "action", "activate" }, { "product", product }, { "license", code }, { "deviceId", device }, { "macHash", Hash(Encoding.ASCII.GetBytes(mac)) } };
                    if (legacyActivatedAt != null) body["legacyActivatedAt"] = Unix(legacyActivatedAt.Value);
                    string response = Register(Json().Serialize(body));
                    Dictionary<string, object> reply = Json().DeserializeObject(response) as Dictionary<string, object>;
                    // The reply must declare binding version 1 as an integer; any other version
                    // stops activation.
                    if (reply == null || !reply.ContainsKey("licenseBindingVersion") || !(reply["licenseBindingVersion"] is int) || (int)reply["licenseBindingVersion"] != 1) throw new Exception("The BRARANIX activation service requires an update.");
                    if (!reply.ContainsKey("payload") || !reply.ContainsKey("signature") || !reply.ContainsKey("keyId")) throw new Exception("The activation service did not return a signed receipt.");
                    // Only the three signed fields are re-serialized into the envelope, so extra
                    // reply keys are dropped and Verify's exact-key check passes.
                    Dictionary<string, object> signed = new Dictionary<string, object> { { "payload", reply["payload"] }, { "signature", reply["signature"] }, { "keyId", reply["keyId"] } };
                    // A new receipt is saved only after Verify below succeeds.
                    cache = new Cache { v = 1, envelope = Json().Serialize(signed), last = Unix(now) };
                }
                Grant grant = Verify(cache.envelope, code, product, device, days, now);
                string selectedFile = Path.Combine(folder, "machine-selected-adapter.bin");
                // The adapter is saved only on the first success, after confirming it is still
                // present, so Selected returns the same adapter from then on.
                if (!File.Exists(selectedFile))
                {
                    if (!Macs().Contains(mac)) throw new Exception("The physical adapter changed during registration. Try again.");
                    Atomic(selectedFile, ProtectedData.Protect(StrictUtf8.GetBytes(Json().Serialize(new Dictionary<string, object> { { "v", 1 }, { "mac", mac } })), Entropy("adapter"), DataProtectionScope.CurrentUser));
                }
                // The last-seen time only moves forward, even when now falls inside the 120-second
                // tolerance below a saved value.
                cache.last = Math.Max(cache.last, Unix(now)); Directory.CreateDirectory(grantFolder);
                // The grant file is rewritten on every successful check, which records the latest
                // time for the next clock comparison.
                Atomic(file, ProtectedData.Protect(StrictUtf8.GetBytes(Json().Serialize(new Dictionary<string, object> { { "v", 1 }, { "envelope", cache.envelope }, { "last", cache.last } })), Entropy(product + ":" + code), DataProtectionScope.CurrentUser));
                return grant;
            }
            finally { if (locked) mutex.ReleaseMutex(); }
        }
    }
}

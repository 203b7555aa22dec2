/*
 * Validates short activation codes of three letters and five digits. Decode unscrambles a code
 * into a product plan and a day count and checks an embedded checksum. CheckAt then locks per
 * license folder with a named mutex, loads or creates an encrypted activation record, rejects
 * clock rollback, and asks BraranixMachineLicenseBinding for the grant. It then saves the updated
 * record through a temporary file. Check is CheckAt using the current UTC time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public static class BraranixShortLicense
{
 public static readonly string[] Products = { "braranix-parking", "braranix-plus", "braranix-gym" };
 public const long Capacity = 1757600000L, Multiplier = 104729L, Offset = 48721639L, Inverse = 557795369L;
 /// <summary>
 /// Per-code record where first and last are round-trip ("o") timestamps of the activation time and
 /// the latest time seen.
 /// </summary>
 class Activation { public string code, first, last; }
 /// <summary>
 /// Hashes a fixed prefix plus the decimal payload with SHA-256, then reduces the first two bytes,
 /// read big-endian, modulo 500, giving 0 to 499.
 /// </summary>
 public static int Checksum(int payload)
 {
  using (var sha = SHA256.Create())
  {
   var h = sha.ComputeHash(Encoding.ASCII.GetBytes("BRARANIX-short-v1:" + payload.ToString(CultureInfo.InvariantCulture)));
   return (h[0] * 256 + h[1]) % 500;
  }
 }
 public static string Normalize(string code) { return (code ?? "").Trim().ToUpperInvariant(); }
 public static bool IsShort(string code) { return Regex.IsMatch(Normalize(code), "^[A-Z]{3}[0-9]{5}$"); }
 public static Dictionary<string, object> Decode(string code, string product)
 {
  code = Normalize(code);
  if (!IsShort(code)) throw new Exception("Enter 3 English letters followed by 5 digits.");
  // The letters form a base-26 number, so "ABC00042" gives id3 = 0*676 + 1*26 + 2 = 28 and packed
  // = 2800042; Capacity equals 26^3 * 100000, the number of possible codes.
  long id3 = (code[0] - 'A') * 676L + (code[1] - 'A') * 26L + (code[2] - 'A');
  long packed = id3 * 100000L + int.Parse(code.Substring(3));
  // Adding Capacity before the modulo keeps the value non-negative; a valid result equals payload
  // * 500 + checksum.
  long split = ((packed - Offset + Capacity) % Capacity * Inverse) % Capacity;
  int payload = (int)(split / 500L);
  if (payload >= 3000000 || split % 500L != Checksum(payload)) throw new Exception("Invalid activation code.");
  // A payload below 3000000 gives plan 0 to 2, which indexes Products; for example, payload
  // 1003650 gives plan 1 (braranix-plus) and days 36, and days 0 means lifetime.
  int plan = payload / 1000000, days = payload / 100 % 10000;
  if (Products[plan] != product) throw new Exception("This license is for a different BRARANIX application.");
  return new Dictionary<string, object> { { "id", code }, { "product", product }, { "type", days == 0 ? "lifetime" : "days" }, { "days", days } };
 }
 public static Dictionary<string, object> Check(string code, string product, string folder, bool activate) { return CheckAt(code, product, folder, activate, DateTime.UtcNow); }
 public static Dictionary<string, object> CheckAt(string code, string product, string folder, bool activate, DateTime now)
 {
  var lic = Decode(code, product);
  code = (string)lic["id"];
  folder = Path.GetFullPath(folder);
  string machineKey;
  // The name hashes the upper-cased full path, so different spellings of one folder share a lock,
  // and the Local prefix scopes it to the session.
  using (var sha = SHA256.Create()) machineKey = "Local\\BRARANIX-License-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(folder.ToUpperInvariant()))).Replace("-", "");
  using (var mutex = new Mutex(false, machineKey))
  {
   bool held = false;
   try
   {
    // An abandoned mutex is still owned by this thread afterwards, so it counts as acquired.
    try { held = mutex.WaitOne(10000); }
    catch (AbandonedMutexException) { held = true; }
    if (!held) throw new Exception("License storage is busy. Try again.");
    Directory.CreateDirectory(folder);
    var file = Path.Combine(folder, code + ".bin");
    var ser = new JavaScriptSerializer();
    bool firstOnMachine = !File.Exists(file);
    Activation a;
    if (!firstOnMachine)
    {
     // The record is JSON encrypted with DPAPI for the current Windows user, and any read, decrypt
     // or parse failure becomes one error.
     try { a = ser.Deserialize<Activation>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser))); }
     catch { throw new Exception("Cannot read activation history. Contact BRARANIX."); }
    }
    else a = new Activation { code = code, first = now.ToString("o"), last = now.ToString("o") };
    DateTime f, l; const DateTimeStyles st = DateTimeStyles.RoundtripKind;
    // Rejects a record for another code, unparsable or reversed dates, or a clock more than two
    // minutes behind the last recorded time.
    if (a == null || a.code != code || !DateTime.TryParse(a.first, null, st, out f) || !DateTime.TryParse(a.last, null, st, out l)
      || f > l || now < l.AddMinutes(-2)) throw new Exception("Activation history or Windows clock is invalid.");

    // First use passes no prior activation time; later uses pass the recorded one.
    var grant = BraranixMachineLicenseBinding.Check(code, product, folder, (int)lic["days"], activate, now, firstOnMachine ? (DateTime?)null : f);
    a.first = grant.ActivatedAt.ToString("o");
    // Last only moves forward, to the latest of the stored value, the grant's activation time and
    // now.
    if (grant.ActivatedAt > l) l = grant.ActivatedAt;
    if (now > l) l = now;
    a.last = l.ToString("o");

    // The record is written to a temporary file and then swapped in, keeping the old record as
    // .bak; the finally removes a leftover temporary file if a step fails.
    var tmp = file + ".tmp";
    try
    {
     File.WriteAllBytes(tmp, ProtectedData.Protect(Encoding.UTF8.GetBytes(ser.Serialize(a)), null, DataProtectionScope.CurrentUser));
     if (File.Exists(file)) File.Replace(tmp, file, file + ".bak"); else File.Move(tmp, file);
    }
    finally { if (File.Exists(tmp)) File.Delete(tmp); }
    lic["activatedAt"] = a.first;
    lic["effectiveExpires"] = grant.ExpiresAt.HasValue ? grant.ExpiresAt.Value.ToString("o") : null;
    return lic;
   }
   finally { if (held) mutex.ReleaseMutex(); }
  }
 }
}

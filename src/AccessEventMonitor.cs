/*
 * Reads a Hikvision terminal's access events for entry counting, through the same ISAPI event
 * search as the archive (VendorSdk.Events). A time cursor marks how far the events were read; the
 * serial cursor lists the serial numbers of the events at that exact time, so a poll that starts
 * at the cursor time does not hand them back again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
static class AccessEventMonitor
{
    internal sealed class Result { public EntryEvent[] events = new EntryEvent[0]; public string[] serialCursor = new string[0]; public DateTimeOffset cursor; }
    /// <summary>
    /// Hikvision face and card terminals (DS-K1T) and access controllers (DS-K2) answer the event
    /// search read here.
    /// </summary>
    internal static bool Supports(string model) { return model != null && (model.StartsWith("DS-K1T", StringComparison.OrdinalIgnoreCase) || model.StartsWith("DS-K2", StringComparison.OrdinalIgnoreCase)); }
    internal static string Format(DateTimeOffset time) { return time.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture); }
    /// <summary>
    /// The device is reached over HTTP, or HTTPS on port 443, with its account.
    /// </summary>
    static Device Terminal(string host, int port, string username, string secret) { return new Device { adapter = "hik-isapi", host = host, port = port, username = username, secret = secret, transport = port == 443 ? "https" : "http" }; }
    static List<EntryEvent> Read(Device d, DateTimeOffset from, DateTimeOffset to, int position, CancellationToken token)
    {
        var all = new List<EntryEvent>();
        for (;;)
        {
            token.ThrowIfCancellationRequested();
            var page = VendorSdk.Events(d, from, to, position, 30);
            var rows = page.ContainsKey("InfoList") ? ((System.Collections.IEnumerable)page["InfoList"]).OfType<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>();
            all.AddRange(rows.Select(e => new EntryEvent { major = Number(e, "major"), minor = Number(e, "minor"), reader = Number(e, "cardReaderNo"), serial = AkuvoxApi.Text(e, "serialNo"), time = AkuvoxApi.Text(e, "time"), employeeNumber = AkuvoxApi.Text(e, "employeeNoString") }));
            position += rows.Count;
            if (rows.Count == 0 || AkuvoxApi.Text(page, "responseStatusStrg") != "MORE") return all;
        }
    }
    static int Number(Dictionary<string, object> e, string key) { int value; return int.TryParse(AkuvoxApi.Text(e, key), out value) ? value : 0; }
    static DateTimeOffset Time(EntryEvent e) { DateTimeOffset t; return DateTimeOffset.TryParse(e.time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out t) ? t : DateTimeOffset.MinValue; }
    /// <summary>
    /// The serial numbers of the events logged at exactly the cursor time, from the given position.
    /// </summary>
    internal static Task<string[]> FindCursors(string host, int port, string username, string secret, DateTimeOffset cursor, int position, CancellationToken token)
    {
        return Task.Run(() => Read(Terminal(host, port, username, secret), cursor, cursor, position, token).Where(e => Time(e) == cursor).Select(e => e.serial).ToArray(), token);
    }
    /// <summary>
    /// The events from the cursor time to now. Those at the cursor time are left out when their
    /// serial is listed, or all of them when the device has no serial cursor yet, because they were
    /// read before. The new cursor is the newest event's time, with the serials logged then.
    /// </summary>
    internal static Task<Result> Poll(string host, int port, string username, string secret, DateTimeOffset cursor, bool serialCursorKnown, string[] serials, DateTimeOffset now, CancellationToken token)
    {
        return Task.Run(() => {
            var events = Read(Terminal(host, port, username, secret), cursor, now, 0, token)
                .Where(e => Time(e) > cursor || (Time(e) == cursor && serialCursorKnown && (serials == null || !serials.Contains(e.serial)))).ToArray();
            var newest = events.Length == 0 ? cursor : events.Max(e => Time(e));
            return new Result { events = events, cursor = newest, serialCursor = events.Where(e => Time(e) == newest).Select(e => e.serial).ToArray() };
        }, token);
    }
}

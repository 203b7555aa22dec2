/*
 * Sends one verification-code email over a hand-written SMTP conversation that always runs over
 * TLS 1.2. Port 465 starts TLS immediately. Any other port greets the server, requests STARTTLS
 * and wraps the same socket before authenticating. Every command waits for Reply to confirm an
 * expected status. Any other status, a malformed line or a ten-second timeout throws, and
 * GymEmailRecovery turns that into a user-facing error.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
static class GymRecoverySmtp
{
    /// <summary>
    /// Skips continuation lines, where the fourth character is '-', and checks only the final code.
    /// For example, "250-SIZE" is skipped and "250 OK" returns 250. Gives up after 100 lines.
    /// </summary>
    static int Reply(StreamReader reader, params int[] expected)
    {
        for (var lines = 0; lines < 100; lines++)
        {
            var line = reader.ReadLine(); int value;
            if (line == null || line.Length < 3 || line.Length > 8192 || !int.TryParse(line.Substring(0, 3), out value)) throw new IOException("Invalid SMTP response.");
            if (line.Length > 3 && line[3] == '-') continue;
            foreach (var code in expected) if (value == code) return value;
            throw new IOException("SMTP request rejected (" + value + ").");
        }
        throw new IOException("SMTP response is too long.");
    }
    static Stream Tls(Stream stream, string host)
    {
        var tls = new SslStream(stream, false); tls.ReadTimeout = 10000; tls.WriteTimeout = 10000;
        // null means no client certificates, and true turns on revocation checking. If the
        // handshake fails, the SslStream is disposed before the error is rethrown.
        try { tls.AuthenticateAsClient(host, null, SslProtocols.Tls12, true); return tls; }
        catch { tls.Dispose(); throw; }
    }
    internal static void Send(GymRecoveryMailSettings settings, string email, string code)
    {
        using (var client = new TcpClient())
        {
            // The wait handle limits the connect to ten seconds, and EndConnect then raises any
            // connection error.
            var connected = client.BeginConnect(settings.host, settings.port, null, null);
            using (var wait = connected.AsyncWaitHandle)
            {
                if (!wait.WaitOne(10000)) throw new IOException("SMTP connection timed out.");
                client.EndConnect(connected);
            }
            client.ReceiveTimeout = client.SendTimeout = 10000;
            var raw = client.GetStream(); raw.ReadTimeout = raw.WriteTimeout = 10000;
            var stream = settings.port == 465 ? Tls(raw, settings.host) : raw;
            try
            {
                // leaveOpen is true, so disposing the pre-STARTTLS reader and writer leaves the
                // socket stream usable for the TLS handshake.
                var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true) { NewLine = "\r\n", AutoFlush = true };
                Reply(reader, 220);
                if (settings.port != 465)
                {
                    writer.WriteLine("EHLO braranix-gym"); Reply(reader, 250); writer.WriteLine("STARTTLS"); Reply(reader, 220);
                    // After the server's 220, the plain reader and writer are discarded and TLS is
                    // negotiated on the raw socket, and new ones wrap the encrypted stream.
                    reader.Dispose(); writer.Dispose(); stream = Tls(raw, settings.host);
                    reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                    writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true) { NewLine = "\r\n", AutoFlush = true };
                }
                using (reader)
                using (writer)
                {
                    // EHLO is sent again because SMTP resets session state after STARTTLS.
                    writer.WriteLine("EHLO braranix-gym"); Reply(reader, 250);
                    if (settings.username != "")
                    {
                        // AUTH LOGIN sends the username and the password, each Base64-encoded,
                        // after a 334 prompt. 235 means they were accepted.
                        writer.WriteLine("AUTH LOGIN"); Reply(reader, 334);
                        writer.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.username))); Reply(reader, 334);
                        writer.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.password))); Reply(reader, 235);
                    }
                    writer.WriteLine("MAIL FROM:<" + settings.from + ">"); Reply(reader, 250);
                    // 251 means the server accepts the recipient for forwarding, so it counts as
                    // success.
                    writer.WriteLine("RCPT TO:<" + email + ">"); Reply(reader, 250, 251);
                    writer.WriteLine("DATA"); Reply(reader, 354);
                    writer.WriteLine("From: " + settings.from); writer.WriteLine("To: " + email);
                    writer.WriteLine("Subject: BRARANIX GYM verification code"); writer.WriteLine("Date: " + DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture));
                    writer.WriteLine("Message-ID: <" + Guid.NewGuid().ToString("N") + "@" + new MailAddress(settings.from).Host + ">");
                    writer.WriteLine("MIME-Version: 1.0"); writer.WriteLine("Content-Type: text/plain; charset=utf-8"); writer.WriteLine("Content-Transfer-Encoding: 7bit");
                    writer.WriteLine(); writer.WriteLine("Your BRARANIX GYM verification code is: " + code); writer.WriteLine();
                    writer.WriteLine("It expires in 10 minutes. If you did not request this, ignore this email.");
                    // A lone "." ends DATA, and 250 confirms the message was queued. The reply to
                    // QUIT is never read.
                    writer.WriteLine("."); Reply(reader, 250); writer.WriteLine("QUIT");
                }
            }
            finally { stream.Dispose(); }
        }
    }
}

// Stand-in for the SMTP server that 001's SmtpEmailSender (MailKit) sends through: EHLO/HELO, STARTTLS (with the
// stand-in's certificate), AUTH PLAIN or LOGIN when the client asks (a user of smtp.users in the data file), MAIL,
// RCPT, DATA, RSET, NOOP, QUIT. Each message is decoded (MimeKit) and goes to the outbox once per recipient.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MimeKit;

namespace Services;

public sealed class Smtp(StubContext context, X509Certificate2 certificate)
{
    public async Task RunAsync(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try
                    {
                        await ServeAsync(client.GetStream());
                    }
                    catch (Exception e) when (e is IOException or System.Security.Authentication.AuthenticationException)
                    {
                        // The client went away.
                    }
                }
            });
        }
    }

    private async Task ServeAsync(Stream stream)
    {
        var (reader, writer) = Open(stream);
        var tls = false;
        string from = null;
        var recipients = new List<string>();
        await writer.WriteLineAsync("220 localhost ESMTP stand-in ready");
        while (await reader.ReadLineAsync() is { } line)
        {
            var verb = line.Split(' ', 2)[0].ToUpperInvariant();
            var argument = line.Length > verb.Length ? line.Substring(verb.Length + 1).Trim() : "";
            // RFC 5321 has a client greet with EHLO or HELO before a mail transaction and lets a
            // server refuse otherwise. This stub accepts MAIL, RCPT and DATA with no greeting and
            // with no AUTH.
            switch (verb)
            {
                case "EHLO":
                    await writer.WriteLineAsync("250-localhost\r\n250-8BITMIME\r\n" + (tls ? "" : "250-STARTTLS\r\n") + "250 AUTH PLAIN LOGIN");
                    break;
                case "HELO":
                    await writer.WriteLineAsync("250 localhost");
                    break;
                case "STARTTLS" when !tls:
                    await writer.WriteLineAsync("220 2.0.0 Ready to start TLS");
                    var ssl = new SslStream(stream);
                    await ssl.AuthenticateAsServerAsync(certificate);
                    (reader, writer) = Open(stream = ssl);
                    (tls, from) = (true, null);
                    recipients.Clear();
                    break;
                // AUTH is taken at any point and any number of times, even after a success. RFC
                // 4954 has a server answer any AUTH after a successful one with 503.
                case "AUTH":
                    await writer.WriteLineAsync(await AuthenticateAsync(argument, reader, writer)
                        ? "235 2.7.0 Authentication successful"
                        : "535 5.7.8 Authentication credentials invalid");
                    break;
                case "MAIL" when argument.StartsWith("FROM:", StringComparison.OrdinalIgnoreCase):
                    from = Address(argument.Substring(5));
                    recipients.Clear();
                    await writer.WriteLineAsync("250 2.1.0 OK");
                    break;
                case "RCPT" when argument.StartsWith("TO:", StringComparison.OrdinalIgnoreCase):
                    if (from == null)
                    {
                        await writer.WriteLineAsync("503 5.5.1 MAIL first");
                        break;
                    }

                    recipients.Add(Address(argument.Substring(3)));
                    await writer.WriteLineAsync("250 2.1.5 OK");
                    break;
                case "DATA":
                    if (recipients.Count == 0)
                    {
                        await writer.WriteLineAsync("503 5.5.1 RCPT first");
                        break;
                    }

                    await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                    var data = new StringBuilder();
                    while (await reader.ReadLineAsync() is { } dataLine && dataLine != ".")
                    {
                        data.Append(dataLine.StartsWith('.') ? dataLine.Substring(1) : dataLine).Append("\r\n");
                    }

                    Deliver(Encoding.Latin1.GetBytes(data.ToString()), recipients);
                    from = null;
                    recipients.Clear();
                    await writer.WriteLineAsync("250 2.0.0 OK queued");
                    break;
                case "RSET":
                    from = null;
                    recipients.Clear();
                    await writer.WriteLineAsync("250 2.0.0 OK");
                    break;
                case "NOOP":
                    await writer.WriteLineAsync("250 2.0.0 OK");
                    break;
                case "QUIT":
                    await writer.WriteLineAsync("221 2.0.0 Bye");
                    return;
                default:
                    await writer.WriteLineAsync("502 5.5.2 Command not recognized");
                    break;
            }
        }
    }

    /// <summary>PLAIN: "\0user\0password" in base64, given or asked for; LOGIN: user and password asked for in turn.</summary>
    private async Task<bool> AuthenticateAsync(string argument, TextReader reader, TextWriter writer)
    {
        // A "*" line cancels the exchange under RFC 4954 and gets a 501 from a real server. Here
        // it is decoded like any reply: FromBase64String rejects it, so it becomes an empty
        // string, LOGIN still asks for the password, and the attempt ends in 535.
        var parts = argument.Split(' ', 2);
        string user, password;
        switch (parts[0].ToUpperInvariant())
        {
            case "PLAIN":
                if (parts.Length < 2)
                {
                    await writer.WriteLineAsync("334 ");
                }

                var plain = Decode(parts.Length > 1 ? parts[1] : await reader.ReadLineAsync()).Split('\0');
                (user, password) = plain.Length == 3 ? (plain[1], plain[2]) : (null, null);
                break;
            case "LOGIN":
                if (parts.Length < 2)
                {
                    await writer.WriteLineAsync("334 VXNlcm5hbWU6");
                }

                user = Decode(parts.Length > 1 ? parts[1] : await reader.ReadLineAsync());
                await writer.WriteLineAsync("334 UGFzc3dvcmQ6");
                password = Decode(await reader.ReadLineAsync());
                break;
            default:
                return false;
        }

        return user != null && StubContext.Str(context.Data["smtp"]?["users"], user) == password;
    }

    private void Deliver(byte[] data, List<string> recipients)
    {
        var message = MimeMessage.Load(new MemoryStream(data));
        foreach (var recipient in recipients)
        {
            context.Send("smtp", recipient, message.Subject, message.HtmlBody ?? message.TextBody);
        }
    }

    private static (TextReader, TextWriter) Open(Stream stream) =>
        (new StreamReader(stream, Encoding.Latin1), new StreamWriter(stream, Encoding.Latin1) { AutoFlush = true, NewLine = "\r\n" });

    private static string Address(string text) => text.Trim().Split(' ')[0].Trim('<', '>');

    private static string Decode(string base64)
    {
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64 ?? ""));
        }
        catch (FormatException)
        {
            return "";
        }
    }
}

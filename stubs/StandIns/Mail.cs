// Stand-in for the mail service (CPM_MAIL_HOST / CPM_MAIL_PORT): replaces the real SMTP relay that
// EmailService sends through. An SMTP server on 127.0.0.1 (SmtpServer package) offering STARTTLS
// with the certificate the start script makes, accepting any login, and writing each received
// message to <work>/mail/<timestamp>.eml.
using System.Buffers;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using SmtpServer.Mail;

namespace StandIns;

public class Mail : MessageStore
{
    readonly string dir;
    int count;
    public Mail(string workDir) { dir = Path.Combine(workDir, "mail"); Directory.CreateDirectory(dir); }
    public string Dir => dir;

    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        var name = $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref count)}.eml";
        await File.WriteAllBytesAsync(Path.Combine(dir, name), buffer.ToArray(), cancellationToken);
        Console.WriteLine($"mail: {name} from {transaction.From?.AsAddress()} to {string.Join(",", transaction.To.Select(t => t.AsAddress()))}");
        return SmtpResponse.Ok;
    }

    // One line per stored message: file name, then the From, To and Subject header lines.
    public string List()
    {
        var lines = Directory.GetFiles(dir, "*.eml").OrderBy(f => f).Select(f =>
        {
            var head = File.ReadLines(f).TakeWhile(l => l != "").ToList();
            string H(string n) => head.FirstOrDefault(l => l.StartsWith(n + ":", StringComparison.OrdinalIgnoreCase))?.Substring(n.Length + 1).Trim() ?? "";
            return $"{Path.GetFileName(f)}\tFrom: {H("From")}\tTo: {H("To")}\tSubject: {H("Subject")}";
        });
        return string.Join("\n", lines) + "\n";
    }

    public Task Start(int port, string certPem, string keyPem, CancellationToken stop)
    {
        var options = new SmtpServerOptionsBuilder().ServerName("localhost").Endpoint(b =>
        {
            b.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).AuthenticationRequired(false);
            if (certPem != null)
                b.Certificate(X509Certificate2.CreateFromPemFile(certPem, keyPem));
            else
                b.AllowUnsecureAuthentication(true); // no certificate given: plain SMTP only
        }).Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(this);
        services.Add(new DelegatingUserAuthenticator((user, password) => true));
        return new SmtpServer.SmtpServer(options, services).StartAsync(stop);
    }
}

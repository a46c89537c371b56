// Stand-in for MailBee.NET, the commercial SMTP component that cSMTP uses and NuGet does not serve.
// It holds only the members that cSMTP and the example call, and hands the work on to MailKit/MimeKit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using MailBee.Mime;
using MailBee.Proxy;
using MailBee.Security;
using MailKit;
using MailKit.Net.Proxy;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace MailBee
{
    // The stand-in makes and checks no key.
    public static class Global { public static string LicenseKey; }

    public enum AuthenticationMethods { None, Auto }
    public enum AuthenticationOptions { None }
}

namespace MailBee.Security
{
    public enum SslStartupMode { Manual, UseStartTls }
    public enum SecurityProtocol { Auto }
}

namespace MailBee.Proxy
{
    public enum ProxyProtocol { Socks4, Socks5, Http }

    public class ProxySettings
    {
        public string Name = "", AccountName = "", Password = "";
        public int Port;
        public ProxyProtocol Protocol;
    }
}

namespace MailBee.Mime
{
    public class EmailAddress
    {
        public string Email, DisplayName;
        public EmailAddress(string email, string name) { Email = email; DisplayName = name; }
    }

    public class EmailAddressCollection : List<EmailAddress>
    {
        public void Add(string email, string name) => Add(new EmailAddress(email, name));
        internal IEnumerable<MailboxAddress> ToMime() => this.Select(a => new MailboxAddress(a.DisplayName, a.Email));
    }

    public class MailMessage
    {
        public EmailAddress From;
        public EmailAddressCollection To = new EmailAddressCollection(), Cc = new EmailAddressCollection();
        public string Subject = "", BodyPlainText = "", BodyHtmlText = "";
        public AttachmentCollection Attachments = new AttachmentCollection();

        // The text of the HTML body, with line breaks at <br> and at the ends of blocks.
        public void MakePlainBodyFromHtmlBody()
        {
            string text = Regex.Replace(BodyHtmlText, @"<br\s*/?>|</(p|div|h\d|li|tr|table|blockquote|pre)\s*>", "\r\n", RegexOptions.IgnoreCase);
            BodyPlainText = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "")).Trim();
        }

        internal MimeMessage ToMime()
        {
            MimeMessage mime = new MimeMessage { Subject = Subject };
            mime.From.Add(new MailboxAddress(From.DisplayName, From.Email));
            mime.To.AddRange(To.ToMime());
            mime.Cc.AddRange(Cc.ToMime());
            BodyBuilder body = new BodyBuilder();
            if (BodyPlainText != "") { body.TextBody = BodyPlainText; }
            if (BodyHtmlText != "") { body.HtmlBody = BodyHtmlText; }
            foreach (MimeEntity part in Attachments) { body.Attachments.Add(part); }
            mime.Body = body.ToMessageBody();
            return mime;
        }
    }
}

namespace MailBee.SmtpMail
{
    public enum SendFailureThreshold { AllRecipientsFailed }
    public enum TestSendResult { OK, SenderFailed, AllRecipientsFailed }

    public class SmtpServer
    {
        public string Name, AccountName, Password;
        public int Port = 25;
        public SslStartupMode SslMode;
        public SecurityProtocol SslProtocol;
        public AuthenticationMethods AuthMethods = AuthenticationMethods.Auto;
        public AuthenticationOptions AuthOptions;
        public ProxySettings Proxy = new ProxySettings();

        public SmtpServer(string name, string accountName, string password) { Name = name; AccountName = accountName; Password = password; }
    }

    public class SmtpMessageDataChunkSentEventArgs : EventArgs { public long TotalBytesSent, DataTotalLength; }

    public delegate void SmtpMessageDataChunkSentEventHandler(object sender, SmtpMessageDataChunkSentEventArgs e);

    public class Smtp : ITransferProgress
    {
        public List<SmtpServer> SmtpServers = new List<SmtpServer>();
        public MailMessage Message;
        public event SmtpMessageDataChunkSentEventHandler MessageDataChunkSent;

        public void Send()
        {
            using (Client client = Connect())
            {
                client.Send(Message.ToMime(), default, this);
                client.Disconnect(true);
            }
        }

        // MAIL FROM and RCPT TO for each recipient, without DATA.
        public TestSendResult TestSend(SendFailureThreshold threshold)
        {
            using (Client client = Connect())
            {
                TestSendResult result = !client.Command("MAIL FROM:<" + Message.From.Email + ">") ? TestSendResult.SenderFailed
                    : Message.To.Concat(Message.Cc).Count(a => client.Command("RCPT TO:<" + a.Email + ">")) == 0 ? TestSendResult.AllRecipientsFailed
                    : TestSendResult.OK;
                client.Command("RSET");
                client.Disconnect(true);
                return result;
            }
        }

        private Client Connect()
        {
            // Only the first server is used in this stub, while MailBee.NET goes on to the next
            // servers in the list when one fails.
            SmtpServer server = SmtpServers[0];
            ProxySettings proxy = server.Proxy;
            Client client = new Client { ServerCertificateValidationCallback = (s, c, h, e) => true }; // a local test server's own certificate
            if (proxy.Name != "")
            {
                Type type = proxy.Protocol == ProxyProtocol.Socks4 ? typeof(Socks4Client) : proxy.Protocol == ProxyProtocol.Socks5 ? typeof(Socks5Client) : typeof(HttpProxyClient);
                object[] args = proxy.AccountName != "" ? new object[] { proxy.Name, proxy.Port, new NetworkCredential(proxy.AccountName, proxy.Password) } : new object[] { proxy.Name, proxy.Port };
                client.ProxyClient = (IProxyClient)Activator.CreateInstance(type, args);
            }
            // Only STARTTLS or a plain connection; SslProtocol and AuthOptions are ignored in this
            // stub, unlike MailBee.NET, which applies them.
            client.Connect(server.Name, server.Port, server.SslMode == SslStartupMode.UseStartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None);
            if (server.AuthMethods != AuthenticationMethods.None) { client.Authenticate(server.AccountName, server.Password); }
            return client;
        }

        void ITransferProgress.Report(long bytesTransferred, long totalSize) =>
            MessageDataChunkSent?.Invoke(this, new SmtpMessageDataChunkSentEventArgs { TotalBytesSent = bytesTransferred, DataTotalLength = totalSize });

        // MailKit measures the message it sends, so it reports through the overload above.
        void ITransferProgress.Report(long bytesTransferred) { }

        private class Client : SmtpClient
        {
            public bool Command(string command) => (int)SendCommand(command).StatusCode / 100 == 2;
        }
    }
}

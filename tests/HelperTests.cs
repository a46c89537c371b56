/*
 * Integration tests for cSMTP and cOutlookMsgHelper. Mail goes to a local SMTP server on SMTP_PORT
 * and is read back from the files it stores, matched by a fresh Guid subject so that runs and
 * tests sharing the folder do not see each other's mail. Failures are provoked with port 1, where
 * nothing listens, and with addresses the server rejects. The Outlook test feeds an OutlookDrop
 * through the same DragEventArgs a form would get.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using MailBee;
using MailBee.Mime;
using MailBee.Proxy;
using MailBee.Security;
using MailBee.SmtpMail;
using MelraRo;
using MimeKit;
using Xunit;

// Runs against the aiosmtpd that test.sh starts on 127.0.0.1:SMTP_PORT, storing mail in SMTP_DIR/new.
public class HelperTests
{
    /// <summary>
    /// Read from the environment once; with SMTP_PORT unset, int.Parse throws as soon as Port is
    /// first needed.
    /// </summary>
    private static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("SMTP_PORT"));

    /// <summary>
    /// Port 0 means the local server's port; any other value, such as ClosedPort, is used as given.
    /// </summary>
    private static cSMTP Smtp(int port = 0) => new cSMTP { Server = "127.0.0.1", Port = port == 0 ? Port : port };

    private const int ClosedPort = 1;
    private const string A = "a@example.com", B = "b@example.com", C = "c@example.com";

    private static MimeMessage[] Received(string subject) =>
        Directory.GetFiles(Environment.GetEnvironmentVariable("SMTP_DIR") + "/new").Select(f => MimeMessage.Load(f)).Where(m => m.Subject == subject).ToArray();

    private static string Plain(cSMTP smtp, params string[] files) => smtp.QuickSendPlainEmail(A, "Ann", B, "Bob", "S", "Body", files);

    [Fact]
    public void SendMailMessageDeliversWithProgressToHundred()
    {
        MailMessage msg = new MailMessage { From = new EmailAddress(A, "A"), Subject = Guid.NewGuid().ToString() };
        msg.To.Add(B, "B");
        cSMTP smtp = Smtp();
        List<int> progress = new List<int>();
        smtp.OnSendProgress += (s, pct) => progress.Add(pct);
        smtp.SendMailMessage(msg);
        Assert.Single(Received(msg.Subject));
        Assert.Equal(100, progress.Last());
        // SendMailMessage lets the connection error propagate, whereas the quick sends below turn
        // it into a returned string.
        Assert.Throws<SocketException>(() => Smtp(ClosedPort).SendMailMessage(msg));
    }

    [Fact]
    public void TestSendEmailChecksWithoutDelivering()
    {
        string subject = Guid.NewGuid().ToString();
        Assert.True(Smtp().TestSendEmail(A, "A", B, "B", subject, "Body"));
        Assert.True(Smtp().TestSendEmail(A, "A", B, "B", C, "C", subject, "Body"));
        // The test sends stop before DATA, so nothing with this subject was stored.
        Assert.Empty(Received(subject));
        // aiosmtpd refuses the malformed address; false when it is the sender or every recipient.
        Assert.True(Smtp().TestSendEmail(A, "A", "bad@x@y", "B", C, "C", "S", "Body"));
        Assert.False(Smtp().TestSendEmail(A, "A", "bad@x@y", "B", "S", "Body"));
        Assert.False(Smtp().TestSendEmail("bad@x@y", "A", B, "B", "S", "Body"));
    }

    [Fact]
    public void QuickSendPlainEmailDeliversHeadersBodyAndAttachments()
    {
        string subject = Guid.NewGuid().ToString(), dir = Directory.CreateDirectory(Path.GetTempPath() + subject).FullName;
        File.WriteAllText(dir + "/one.txt", "first");
        File.WriteAllText(dir + "/two.txt", "second");
        Assert.Equal("", Smtp().QuickSendPlainEmail(A, "Ann", B, "Bob", C, "Cy", subject, "Plain body", new[] { dir + "/one.txt", dir + "/two.txt" }));
        MimeMessage got = Received(subject).Single();
        Assert.Equal("\"Ann\" <a@example.com>; \"Bob\" <b@example.com>; \"Cy\" <c@example.com>", got.From + "; " + got.To + "; " + got.Cc);
        Assert.Equal("Plain body", got.TextBody.Trim());
        // Attachments keep their file names and arrive in the order given.
        Assert.Equal("one.txt=first two.txt=second", string.Join(" ", got.Attachments.Select(a => a.ContentDisposition.FileName + "=" + ((TextPart)a).Text)));
        Assert.StartsWith("SocketException : ", Plain(Smtp(ClosedPort)));
        // The subject is passed as a path where no file exists, and the returned error begins with
        // the exception's type name.
        Assert.StartsWith("FileNotFoundException", Plain(Smtp(), subject));
    }

    [Fact]
    public void QuickSendHTMLEmailAddsPlainAlternative()
    {
        string subject = Guid.NewGuid().ToString(), html = "<p>Fish &amp; chips</p><p>Line<br>break</p>";
        Assert.Equal("", Smtp().QuickSendHTMLEmail(A, "A", B, "B", subject, html));
        MimeMessage got = Received(subject).Single();
        Assert.Equal(html, got.HtmlBody.Trim());
        // The plain part traces as follows: </p> and <br> become line breaks, the other tags are
        // dropped, &amp; decodes to &, and the ends are trimmed, giving three lines.
        Assert.Equal("Fish & chips\nLine\nbreak", got.TextBody.Trim().Replace("\r", ""));
    }

    [Fact]
    public void EverySendConnectsTheWayTheSettingsSay()
    {
        SmtpServer plain = new cSMTP { Server = "mail", Username = "u", Password = "p" }.MailBeeSMTP;
        // Username and Password are not carried into the server while AuthReq is false. With
        // nothing else set, the port is 25, with no authentication and SSL mode Manual.
        Assert.Equal((25, "", "", AuthenticationMethods.None, SslStartupMode.Manual), (plain.Port, plain.AccountName, plain.Password, plain.AuthMethods, plain.SslMode));

        // The local server offers neither STARTTLS nor a login, and no proxy listens on port 1.
        cSMTP tls = Smtp(), login = Smtp(), proxied = Smtp();
        tls.UseSSL = true;
        login.AuthReq = true;
        proxied.SetupProxy("127.0.0.1", ClosedPort, "", "", ProxyProtocol.Socks5);
        Assert.Contains("STARTTLS", Plain(tls));
        Assert.Contains("authentication", Plain(login));
        Assert.StartsWith("SocketException : ", Plain(proxied));
    }

    [Fact]
    public void ToStringMasksPasswordsAndShowsProxyOnlyWhenSet()
    {
        cSMTP smtp = new cSMTP { Username = "u", Password = "secret1" };
        // A seven-character password shows its first two and last characters around eight stars.
        Assert.Contains("Password: se********1", smtp.ToString());
        Assert.DoesNotContain("Proxy", smtp.ToString());
        smtp.SetupProxy("proxy", 1080, "pu", "abc", ProxyProtocol.Http);
        // The three-character proxy password shows as eight stars alone.
        Assert.Contains("Proxy Password: ********", smtp.ToString());
    }

    [Fact]
    public void OutlookDropIsRecognisedAndItsMessagesSaved()
    {
        OutlookDrop drop = new OutlookDrop(("First.msg", new byte[] { 1, 2, 3 }), ("Second.msg", new byte[5000]));
        Assert.True(cOutlookMsgHelper.IsDragDropFromOutlook(Drag(drop)));
        Assert.False(cOutlookMsgHelper.IsDragDropFromOutlook(Drag(new DataObject(DataFormats.Text, "text"))));

        string dir = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName;
        List<string> saved = cOutlookMsgHelper.SaveMSGsFromOutlookDragDrop(Drag(drop), dir);
        // Files are saved as index.msg in drop order, not under the descriptor's names First.msg
        // and Second.msg.
        Assert.Equal(new[] { Path.Combine(dir, "0.msg"), Path.Combine(dir, "1.msg") }, saved);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(saved[0]));
        // 5000 bytes need more than one 4096-byte read from the dropped stream.
        Assert.Equal(new byte[5000], File.ReadAllBytes(saved[1]));
    }

    private static DragEventArgs Drag(IDataObject data) => new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
}

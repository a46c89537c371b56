/*
 * Sends mail from the command line, with settings taken from the arguments and the SMTP_*
 * environment variables. It first checks sender and recipient with a test send, then sends one
 * plain and one HTML mail with the listed files attached. Finally it wraps those same files in an
 * OutlookDrop and saves them back into a fresh temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MailBee.Proxy;
using MelraRo;

// Example.exe HOST PORT FROM TO FILE... (see README.md)
static class Program
{
    static void Main(string[] args)
    {
        Func<string, string> env = Environment.GetEnvironmentVariable;
        // SMTP_PROXY sets a SOCKS5 proxy only when it splits into exactly two parts, as
        // "host:1080"; unset, it gives one empty part and no proxy.
        string[] files = args.Skip(4).ToArray(), proxy = (env("SMTP_PROXY") ?? "").Split(':');
        cSMTP smtp = new cSMTP { Server = args[0], Port = int.Parse(args[1]), UseSSL = env("SMTP_SSL") == "1" };
        if (env("SMTP_USER") != null && env("SMTP_PASSWORD") != null) { smtp.AuthReq = true; smtp.Username = env("SMTP_USER"); smtp.Password = env("SMTP_PASSWORD"); }
        if (proxy.Length == 2) { smtp.SetupProxy(proxy[0], int.Parse(proxy[1]), "", "", ProxyProtocol.Socks5); }
        Console.Write(smtp);
        smtp.OnSendProgress += (sender, pct) => Console.WriteLine("progress " + pct);

        Console.WriteLine("test send: " + smtp.TestSendEmail(args[2], "Sender", args[3], "Recipient", "Test", "Test"));
        string error = smtp.QuickSendPlainEmail(args[2], "Sender", args[3], "Recipient", "Plain mail", "Hello in plain text.", files);
        // Both quick sends return an empty string on success and the error text otherwise.
        Console.WriteLine("plain mail: " + (error == "" ? "sent" : error));
        error = smtp.QuickSendHTMLEmail(args[2], "Sender", args[3], "Recipient", "HTML mail", "<p>Hello in <b>HTML</b>.</p>", files);
        Console.WriteLine("HTML mail: " + (error == "" ? "sent" : error));

        OutlookDrop data = new OutlookDrop(files.Select(f => (Path.GetFileName(f), File.ReadAllBytes(f))).ToArray());
        DragEventArgs drop = new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
        Console.WriteLine("drop from Outlook: " + cOutlookMsgHelper.IsDragDropFromOutlook(drop));
        foreach (string path in cOutlookMsgHelper.SaveMSGsFromOutlookDragDrop(drop, Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName))
        {
            Console.WriteLine("saved " + path + " (" + new FileInfo(path).Length + " bytes)");
        }
    }
}

/*
 * Wraps the MailBee SMTP client so a caller can send or test-send mail from a few settings.
 * Callers set the public connection properties and may call SetupProxy; the MailBeeSMTP property
 * then builds one SmtpServer from them on first read and reuses it afterwards. SendMailMessage
 * gives that server and a message to a new Smtp sender and raises OnSendProgress while data goes
 * out. The QuickSend methods build plain or HTML messages, send them through SendMailMessage and
 * turn failures into strings. The TestSend methods run the library's test send against the same
 * server, and ToString prints the settings with passwords masked.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MailBee;
using MailBee.Mime;
using MailBee.SmtpMail;
using MailBee.Security;
using MailBee.Proxy;

namespace MelraRo
{
    public class cSMTP
    {
        public delegate void del_OnSendProgress(object Sender, int PercentProgress);
        /// <summary>
        /// Raised with a percentage from 0 to 100 only while SendMailMessage is sending; the
        /// test-send methods never subscribe to progress, so they never raise it.
        /// </summary>
        public event del_OnSendProgress OnSendProgress;

        /// <summary>
        /// The proxy fields keep these defaults until SetupProxy is called; an empty m_proxyServer
        /// means no proxy is applied to the server and ToString leaves out the proxy lines.
        /// </summary>
        private String m_proxyServer = "";
        private Int32 m_proxyPort = 0;
        private String m_proxyUsername = "";
        private String m_proxyPassword = "";
        private ProxyProtocol m_proxyProtocol;
        /// <summary>
        /// Null until MailBeeSMTP is first read, then holds the single configured server for every
        /// later send and test.
        /// </summary>
        private SmtpServer m_mailBeeSMTP;

        public String Server { get; set; }
        public Int32 Port { get; set; }
        public Boolean AuthReq { get; set; }
        public String Username { get; set; }
        public String Password { get; set; }
        public Boolean UseSSL { get; set; }

        public cSMTP()
        {
            // The license is assigned to the library's global settings in the constructor, so it
            // is in place before this class creates any SmtpServer or Smtp object.
            Global.LicenseKey = "YOUR-MAILBEE-LICENSE-KEY";

            Server = "";
            Port = 0;
            AuthReq = false;
            Username = "";
            Password = "";
        }

        //Setup Proxy, Call once before using
        public void SetupProxy(String Server, Int32 Port, String Username, String Password, ProxyProtocol Protocol)
        {
            // These values are read only when MailBeeSMTP builds the server, so calling SetupProxy
            // after that first read does not change the cached server.
            m_proxyServer = Server;
            m_proxyPort = Port;
            m_proxyUsername = Username;
            m_proxyPassword = Password;
            m_proxyProtocol = Protocol;
        }

        public SmtpServer MailBeeSMTP
        {
            get
            {
                // Once built, the server is returned as is; later changes to Server, Port,
                // credentials, AuthReq or UseSSL are not applied to it.
                if (m_mailBeeSMTP != null) { return m_mailBeeSMTP; }
                m_mailBeeSMTP  = new SmtpServer(Server, Username, Password);
                // Port 0 means unset and falls back to 25; a Port of 587 is used unchanged.
                m_mailBeeSMTP.Port = (Port == 0) ? 25 : Port;
                m_mailBeeSMTP.SslMode = SslStartupMode.Manual;

                if (AuthReq == false)
                {
                    //For non-requored Authentication. 
                    m_mailBeeSMTP.AccountName = "";
                    // Without AuthReq, the credentials given to the constructor are cleared and
                    // authentication is turned off, so Username and Password are ignored.
                    m_mailBeeSMTP.Password = "";
                    m_mailBeeSMTP.AuthMethods = AuthenticationMethods.None;
                    m_mailBeeSMTP.AuthOptions = AuthenticationOptions.None;
                }
                else
                {
                    //Default -- Auto-discean the AuthMethods -- min, max
                    m_mailBeeSMTP.AccountName = Username;
                    m_mailBeeSMTP.Password = Password;
                    m_mailBeeSMTP.AuthMethods = AuthenticationMethods.Auto;
                    m_mailBeeSMTP.AuthOptions = AuthenticationOptions.None;
                }

                //Proxy Setup
                if (m_proxyServer != "")
                {
                    m_mailBeeSMTP.Proxy.AccountName = m_proxyUsername;
                    m_mailBeeSMTP.Proxy.Port = m_proxyPort;
                    m_mailBeeSMTP.Proxy.Name = m_proxyServer;
                    m_mailBeeSMTP.Proxy.Password = m_proxyPassword;
                    m_mailBeeSMTP.Proxy.Protocol = m_proxyProtocol;
                }

                if (UseSSL == true)
                {
                    // With UseSSL, TLS is started on the same connection through STARTTLS;
                    // otherwise Manual mode is kept and no TLS starts on its own.
                    m_mailBeeSMTP.SslMode = SslStartupMode.UseStartTls;
                    m_mailBeeSMTP.SslProtocol = SecurityProtocol.Auto;
                }
                else
                {
                    m_mailBeeSMTP.SslMode = SslStartupMode.Manual;
                    m_mailBeeSMTP.SslProtocol = SecurityProtocol.Auto;
                }

                return m_mailBeeSMTP;
            }
        }

        void msg_MessageDataChunkSent(object sender, SmtpMessageDataChunkSentEventArgs e)
        {
            if (OnSendProgress != null)
            {
                // The cast to float comes before the division so that a partial send does not
                // truncate to 0; 512 of 2048 bytes gives 25, and Math.Min caps the value at 100.
                float pct = (float)e.TotalBytesSent / e.DataTotalLength * 100;
                OnSendProgress(this, Math.Min((int)pct, 100));
            }
        }

        public void SendMailMessage(MailMessage MsgToSend)
        {
            try
            {
                // A new Smtp object is made for each call, so the progress handler subscribed
                // below belongs only to this send.
                Smtp MsgSMTP = new Smtp();
                MsgSMTP.SmtpServers.Add(MailBeeSMTP);
                MsgSMTP.Message = MsgToSend;
                MsgSMTP.MessageDataChunkSent += new SmtpMessageDataChunkSentEventHandler(msg_MessageDataChunkSent);
                MsgSMTP.Send();
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        public Boolean TestSendMailMessage(MailMessage MsgToSend)
        {
            Smtp MsgSMTP = new Smtp();
            MsgSMTP.SmtpServers.Add(MailBeeSMTP);
            MsgSMTP.Message = MsgToSend;
            // Returns true only when TestSend, given the AllRecipientsFailed threshold, reports
            // OK; every other result gives false.
            return (MsgSMTP.TestSend(SendFailureThreshold.AllRecipientsFailed) == TestSendResult.OK);
        }

        public Boolean TestSendEmail(String SenderEmail, String SenderName, String ToEmail, String ToName, String Subject, String BodyPlainText)
        {
            // Passes empty Cc values, which the longer overload treats as no Cc recipient.
            return TestSendEmail(SenderEmail, SenderName, ToEmail, ToName, "", "", Subject, BodyPlainText);
        }

        public Boolean TestSendEmail(String SenderEmail, String SenderName, String ToEmail, String ToName, String CcEmail, String CcName, String Subject, String BodyPlainText)
        {
            MailMessage MsgTest = new MailMessage();
            MsgTest.From = new EmailAddress(SenderEmail, SenderName);
            MsgTest.To.Add(ToEmail, ToName);
            // A Cc recipient is added only when an address is given.
            if (CcEmail != "") { MsgTest.Cc.Add(CcEmail, CcName); }
            MsgTest.Subject = Subject;
            MsgTest.BodyPlainText = BodyPlainText;
            return TestSendMailMessage(MsgTest);
        }
        
        public String QuickSendPlainEmail(String SenderEmail, String SenderName, String ToEmail, String ToName, String Subject, String BodyPlainText,string[] AttFiles = null)
        {
            return QuickSendPlainEmail(SenderEmail, SenderName, ToEmail, ToName, "", "", Subject, BodyPlainText, AttFiles);
        }
        public String QuickSendPlainEmail(String SenderEmail, String SenderName, String ToEmail, String ToName, String CcEmail, String CcName, String Subject, String BodyPlainText, string[] AttFiles = null)
        {
            //Create our message
            MailMessage Msg = new MailMessage();
            Msg.From = new EmailAddress(SenderEmail, SenderName);
            Msg.To.Add(ToEmail, ToName);
            if (CcEmail != "") { Msg.Cc.Add(CcEmail, CcName); }
            Msg.Subject = Subject;
            Msg.BodyPlainText = BodyPlainText;
            // Only errors from adding attachments and from sending are caught here; errors from
            // building the sender or recipient addresses happen before the try and reach the
            // caller.
            try
            {
                //Attachments
                if (AttFiles != null && AttFiles.Length > 0)
                {
                    foreach (string s in AttFiles)
                    {
                        Msg.Attachments.Add(s);
                    }
                }
                SendMailMessage(Msg);
            } catch(Exception Ex) {
                // On failure the result looks like "TypeName : message", while success returns an
                // empty string, so callers test for "" to detect success.
                return (Ex.GetType().Name) + " : " + Ex.Message;
            }
            return "";
        }

        public String QuickSendHTMLEmail(String SenderEmail, String SenderName, String ToEmail, String ToName, String Subject, String BodyHTMLText, string[] AttFiles = null)
        {
            return QuickSendHTMLEmail(SenderEmail, SenderName, ToEmail, ToName, "", "", Subject, BodyHTMLText, AttFiles);
        }
        public String QuickSendHTMLEmail(String SenderEmail, String SenderName, String ToEmail, String ToName, String CcEmail, String CcName, String Subject, String BodyHTMLText, string[] AttFiles = null)
        {
            //Create our message
            MailMessage Msg = new MailMessage();
            Msg.From = new EmailAddress(SenderEmail, SenderName);
            Msg.To.Add(ToEmail, ToName);
            if (CcEmail != "") { Msg.Cc.Add(CcEmail, CcName); }
            Msg.Subject = Subject;
            Msg.BodyHtmlText = BodyHTMLText;
            // A plain-text alternative is made from the HTML body, so the message carries both
            // forms.
            Msg.MakePlainBodyFromHtmlBody();
            try
            {
                //Attachments
                if (AttFiles != null && AttFiles.Length > 0)
                {
                    foreach (string s in AttFiles)
                    {
                        Msg.Attachments.Add(s);
                    }
                }
                SendMailMessage(Msg);
            }
            catch (Exception Ex)
            {
                return (Ex.GetType().Name) + " : " + Ex.Message;
            }
            return "";
        }

        //Helpers
        private String ObscurePassword(String Password)
        {
            // Masking examples: "" gives "", "abcd" gives "********" so its real length is hidden,
            // and "secret1" gives "se********1".
            if (Password == "") { return ""; }
            if (Password.Length <= 4) { return "********"; }
            return Password.Substring(0, 2) + "********" + Password.Substring(Password.Length - 1, 1);
        }

        public override String ToString()
        {
            System.Text.StringBuilder SB = new System.Text.StringBuilder();

            SB.AppendLine("Server:   " + Server);
            SB.AppendLine("Port:     " + Port);
            SB.AppendLine("AuthReq:  " + AuthReq.ToString());
            SB.AppendLine("Username: " + Username);
            SB.AppendLine("Password: " + ObscurePassword(Password));
            SB.AppendLine("UseSSL:   " + UseSSL.ToString());
            // Proxy details are printed only when SetupProxy has been given a non-empty server.
            if (m_proxyServer != "")
            {
                SB.AppendLine("Proxy Server:   " + m_proxyServer);
                SB.AppendLine("Proxy Port:     " + m_proxyPort);
                SB.AppendLine("Proxy Username: " + m_proxyUsername);
                SB.AppendLine("Proxy Password: " + ObscurePassword(m_proxyPassword));
            }
            return SB.ToString();
        }
    }
}

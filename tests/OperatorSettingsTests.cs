/*
 * Tests that Operator stores its settings as XML and acts on them: mail for a new account and
 * event-log entries for new and locked accounts. WithSettings replaces the shared settings for one
 * test and restores them afterwards. Tests run one at a time under the assembly-wide
 * CollectionBehavior, so no test sees another's settings. Mail goes to a one-session SMTP listener
 * on loopback, and events to the log folder Standin set up.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using static DrareRia.V8AccountManagement.Tests.Standin;

namespace DrareRia.V8AccountManagement.Tests
{
    /// <summary>Each test puts the settings back as it found them.</summary>
    public class OperatorSettingsTests
    {
        readonly IOperator op = Standin.Operator();

        /// <summary>
        /// The settings are saved first and put back in finally, so a failed assertion cannot leave
        /// altered settings behind. The fragment is wrapped in the AppSettings root and namespace
        /// that SetAppSettings takes.
        /// </summary>
        void WithSettings(string settings, Action test)
        {
            string saved = op.GetAppSettings();
            try
            {
                op.SetAppSettings("<AppSettings xmlns='http://www.drareria.com/AccountManagement'>" + settings + "</AppSettings>");
                test();
            }
            finally
            {
                op.SetAppSettings(saved);
            }
        }

        [Fact]
        public void AppSettingsComeBackAsTheyWereSet()
        {
            WithSettings("<WriteADUsersEvents>true</WriteADUsersEvents><MailSettings><Server>mail.corp.example.com</Server>"
                + "<Port>587</Port><To>admin@corp.example.com</To></MailSettings>", () =>
            {
                string xml = op.GetAppSettings();
                Assert.Contains("<WriteADUsersEvents>true</WriteADUsersEvents>", xml);
                Assert.Contains("<Server>mail.corp.example.com</Server>", xml);
                Assert.Contains("<Port>587</Port>", xml);
                Assert.Contains("<To>admin@corp.example.com</To>", xml);
            });
        }

        [Fact]
        public void AnEmptyStoredMailSettingStandsForTheDefaults()
        {
            // The stored MailSettings value is read and written directly, by reflection through
            // the assembly's Settings.Default.
            ApplicationSettingsBase stored = (ApplicationSettingsBase)typeof(Operator).Assembly
                .GetType("DrareRia.V8AccountManagement.Properties.Settings").GetProperty("Default").GetValue(null);
            WithSettings("", () =>
            {
                // An empty stored value must still produce a MailSettings element. After being
                // reset to empty, CreateUser must write back a full SMTPMailSettings document.
                stored["MailSettings"] = "";
                Assert.Contains("<MailSettings", op.GetAppSettings());
                stored["MailSettings"] = "";
                Assert.NotNull(CreateUser(op, Domain, "Ed Empty"));
                Assert.Contains("<SMTPMailSettings", (string)stored["MailSettings"]);
            });
        }

        [Fact]
        public void CreateUserMailsTheNewAccount()
        {
            // The listener takes the first free port from 2525 to 2624. If none is free, First
            // throws and the test fails before any setting changes.
            TcpListener listener = Enumerable.Range(2525, 100).Select(port => new TcpListener(IPAddress.Loopback, port))
                .First(l => { try { l.Start(); return true; } catch (SocketException) { return false; } });
            try
            {
                // The session task starts before the account is made, so it is already waiting to
                // accept when Operator connects.
                Task<string> mail = Task.Run(() => Receive(listener));
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                WithSettings("<MailSettings><Enabled>true</Enabled><Server>127.0.0.1</Server><Port>" + port
                    + "</Port><User>mailer</User><To>admin@corp.example.com</To></MailSettings>", () =>
                {
                    string sid = CreateUser(op, Domain, "Mia Mail");
                    // The 30-second bound stops a mail that never arrives from hanging the test
                    // run.
                    Assert.True(mail.Wait(TimeSpan.FromSeconds(30)));
                    Assert.Contains(String.Format(Text("NewUserLog"), "Mia Mail", "MiaMail@corp.example.com", sid), mail.Result);
                });
            }
            finally
            {
                // The listener is stopped even when the test fails, which frees the port.
                listener.Stop();
            }
        }

        /// <summary>One SMTP session: answers every command and returns the message's text.</summary>
        static string Receive(TcpListener listener)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            using (StreamReader reader = new StreamReader(client.GetStream()))
            using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
            {
                string text = "";
                // The 220 greeting opens the session. Every command except DATA gets 250, and QUIT
                // or a closed stream ends the loop.
                writer.WriteLine("220 localhost");
                for (string line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
                {
                    if (!line.StartsWith("DATA"))
                    {
                        writer.WriteLine("250 OK");
                        continue;
                    }
                    writer.WriteLine("354 Go ahead");
                    // The message body is the lines after DATA up to the lone "." terminator,
                    // joined with "\n".
                    for (line = reader.ReadLine(); line != "."; line = reader.ReadLine()) text += line + "\n";
                    writer.WriteLine("250 OK");
                }
                writer.WriteLine("221 Bye");
                return text;
            }
        }

        [Fact]
        public void NewUserAndLockEventsAreWrittenWhenEnabled()
        {
            // Standin sends the event log to files under Folder, so the test reads the entries
            // back from every .log file there.
            WithSettings("<WriteADUsersEvents>true</WriteADUsersEvents>", () =>
            {
                string sid = CreateUser(op, Domain, "Eve Events");
                Change(() => op.LockUser(sid, true));
                Change(() => op.LockUser(sid, false));
                string log = String.Concat(Directory.GetFiles(Path.Combine(Folder, "eventlog"), "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
                string account = String.Format(Text("LockUserLog"), "Eve Events", "EveEvents@corp.example.com", sid);
                Assert.Contains(String.Format(Text("NewUserLog"), "Eve Events", "EveEvents@corp.example.com", sid), log);
                // Each lock entry is the LockUserLog text followed directly by the LockStatus or
                // UnlockStatus text.
                Assert.Contains(account + Text("LockStatus"), log);
                Assert.Contains(account + Text("UnlockStatus"), log);
            });
        }
    }
}

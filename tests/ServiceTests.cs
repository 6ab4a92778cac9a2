/*
 * Runs the service executable as a separate mono process for each test and controls it the way the
 * configuration tool does. It feeds the service Security-log logon events and XML messages over
 * TLS. Results are read back indirectly: record dumps and messages from the Application event log,
 * replies through a Peer, and the controller's status. Logons are handled asynchronously, so those
 * checks poll with ServiceRun.Until. A check made right after a control request needs no polling,
 * because the controller waits for the service's "done" reply.
 */
extern alias ConfigTool;

using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using ConfigTool::SSOAuthConfig;
using Xunit;

namespace SSOAuth.Tests
{
    /// <summary>
    /// The service as a process, controlled as the configuration tool controls it.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void ServiceRunsUntilStoppedAndTheControllerStartsAndCommandsIt()
        {
            // The watch is taken before the service starts, so the dump written later is found.
            ApplicationLog log = new ApplicationLog();
            // An executable renamed, here only in case, still finds the configuration beside it.
            using (ServiceRun service = new ServiceRun(ServiceRun.Config(false, ServiceRun.FreePort()), "gta-ssoauth.exe"))
            {
                // The controller finds no service until the new process has recorded itself.
                service.WaitUntilRunning();
                Assert.True(service.Controller.bServiceStop());
                Assert.True(service.Process.WaitForExit(10000));
                Assert.False(service.Controller.IsServiceRunning());

                // Start runs again whichever executable path the service recorded, here the
                // renamed copy.
                Assert.True(service.Controller.bServiceStart());
                Assert.True(service.Controller.IsServiceRunning());
                Assert.True(service.Controller.bDumpDictionary());
                log.WaitFor("User dictionary");
                Assert.True(service.Controller.bServiceStop());
                // bServiceStop has already waited for Stopped, so the status is read without
                // polling.
                Assert.False(service.Controller.IsServiceRunning());
            }
        }

        [Fact]
        public void ServiceWithoutConfigurationLogsAndStops()
        {
            ApplicationLog log = new ApplicationLog();
            using (ServiceRun service = new ServiceRun(null))
            {
                Assert.True(service.Process.WaitForExit(30000));
                Assert.True(log.Contains("Unable to find configuration file: " +
                    Path.Combine(service.Folder, "GTA-SSOAuth.conf")));
                Assert.False(service.Controller.IsServiceRunning());
            }
        }

        [Fact]
        public void ControllerReportsAServiceNeverInstalled()
        {
            // Without the record file, IsServiceRunning throws, while bServiceStart and
            // bDumpDictionary catch the failure and return false.
            File.Delete(Path.Combine(Path.GetTempPath(), "GTA SSOAuth.service"));
            SSOAuthController controller = new SSOAuthController();

            Assert.Throws<InvalidOperationException>(() => controller.IsServiceRunning());
            Assert.False(controller.bServiceStart());
            Assert.False(controller.bDumpDictionary());
        }

        [Fact]
        public void LogonsLogoffsAndCustomCommandsChangeTheStore()
        {
            ConfigFile config = ServiceRun.Config(true, ServiceRun.FreePort());
            config.ValidDuration(3600);
            using (ServiceRun service = new ServiceRun(config))
            {
                // A raw ServiceController sends commands 129 and 131, for which SSOAuthController
                // has no method. Unlike the tool's methods, it throws on failure instead of
                // returning false.
                ServiceController serviceController = new ServiceController("GTA SSOAuth");
                service.WaitUntilRunning();

                SecurityEvent.Logon("alice", "0x3e1", "127.0.0.21");
                ServiceRun.Until(() => DumpContains(service, "name=\"alice\" ip=\"127.0.0.21\""), "the logon");
                // Event 538 carries the same logon id as the logon above, and the test expects it
                // to empty the store.
                SecurityEvent.Write("538", "alice", "EXAMPLE", "0x3e1");
                ServiceRun.Until(() => DumpContains(service, "User dictionary is empty"), "the logoff");

                SecurityEvent.Logon("alice", "0x3e2", "127.0.0.21");
                ServiceRun.Until(() => DumpContains(service, "id=\"0x3e2\""), "the second logon");
                // The controller returns only after the service has replied to the command, so the
                // cleared store is checked at once.
                Assert.True(service.Controller.bClearDictionary());
                Assert.True(DumpContains(service, "User dictionary is empty"));

                SecurityEvent.Logon("alice", "0x3e3", "127.0.0.21");
                ServiceRun.Until(() => DumpContains(service, "id=\"0x3e3\""), "the third logon");
                // Lowering the duration to 1 and sleeping 1.5 seconds leaves the record older than
                // the new limit. The test expects 131 alone to keep the record, and 131 sent after
                // 129 to remove it.
                config.ValidDuration(1);
                config.vWriteConfiguration(Path.Combine(service.Folder, "GTA-SSOAuth.conf"));
                System.Threading.Thread.Sleep(1500);
                serviceController.ExecuteCommand(131);
                Assert.True(DumpContains(service, "id=\"0x3e3\""));
                serviceController.ExecuteCommand(129);
                serviceController.ExecuteCommand(131);
                Assert.True(DumpContains(service, "User dictionary is empty"));
            }
        }

        [Fact]
        public void ServerAnswersPeersWithDirectoryRecords()
        {
            // FreePort releases the port before returning, so the service can bind it.
            UInt16 port = ServiceRun.FreePort();
            ApplicationLog log = new ApplicationLog();
            using (ServiceRun service = new ServiceRun(ServiceRun.Config(true, port)))
            {
                log.WaitFor("Server Ready");
                SecurityEvent.Logon("alice", "0x5a1", "127.0.0.31");
                SecurityEvent.Logon("nobody", "0x5a2", "127.0.0.32");
                // A user the directory lacks is still stored, with empty group, fullName and
                // memberGroups, as the test checks below.
                log.WaitFor("Unable to find user: nobody");
                using (Peer peer = Peer.Connect(port))
                {
                    string sAll = null;
                    // Logons arrive asynchronously, so LoadAll is repeated until the second
                    // address appears. The lambda keeps the last reply in sAll.
                    ServiceRun.Until(() => (sAll = peer.Request("<SSOClient><LoadAll/></SSOClient>")).Contains("127.0.0.32"), "both logons");
                    Assert.Contains("<SSOServer ready=\"true\"><SSOAuth><UpdateUser ", sAll);
                    Assert.Contains("<UpdateUser id=\"0x5a1\" name=\"alice\" ip=\"127.0.0.31\" computer=\"WS-alice\" domain=\"EXAMPLE\" " +
                        "group=\"Domain Users\" fullName=\"Alice Smith\" memberGroups=\"Sales|VPN Users|\" />", sAll);
                    Assert.Contains("name=\"nobody\" ip=\"127.0.0.32\" computer=\"WS-nobody\" domain=\"EXAMPLE\" group=\"\" fullName=\"\" memberGroups=\"\"", sAll);
                    string sOne = peer.Request("<SSOClient><LookupIP ip=\"127.0.0.32\"/></SSOClient>");
                    Assert.Contains("name=\"nobody\"", sOne);
                    Assert.DoesNotContain("alice", sOne);

                    // AddUserInfo gets no reply, so the test waits for the log entry instead of
                    // reading from the link.
                    peer.Send("<SSOClient><AddUserInfo id=\"0x5a3\" name=\"bob\" ip=\"127.0.0.33\" computer=\"WS-bob\" domain=\"EXAMPLE\"/></SSOClient>");
                    log.WaitFor("<AddUserInfo id=\"0x5a3\"");
                    Assert.Contains("fullName=\"Bob Jones\"", peer.Request("<SSOClient><LookupIP ip=\"127.0.0.33\"/></SSOClient>"));
                    peer.Send("<SSOClient><RemoveUserInfo name=\"bob\" ip=\"127.0.0.33\"/></SSOClient>");
                    log.WaitFor("<RemoveUserInfo name=\"bob\"");
                    // Once the record is removed, the lookup is expected to end with an empty
                    // ready element.
                    Assert.EndsWith("<SSOServer ready=\"true\"></SSOServer>", peer.Request("<SSOClient><LookupIP ip=\"127.0.0.33\"/></SSOClient>"));
                }
            }
        }

        [Fact]
        public void ClientForwardsLogonsAndAnswersItsServer()
        {
            // Takes the first valid LocalMachine certificate that has key-encipherment usage.
            // Indexing [0] throws when there is none.
            X509Store store = new X509Store(StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2 cert = store.Certificates.Find(X509FindType.FindByKeyUsage,
                X509KeyUsageFlags.KeyEncipherment, true)[0];
            store.Close();
            // Here the test plays the server. A client-mode service configured with this ephemeral
            // port connects to it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            UInt16 port = (UInt16)((IPEndPoint)listener.LocalEndpoint).Port;

            using (ServiceRun service = new ServiceRun(ServiceRun.Config(false, port)))
            {
                // Polling Pending keeps AcceptTcpClient from blocking without a time limit.
                ServiceRun.Until(() => listener.Pending(), "the service to connect");
                TcpClient client = listener.AcceptTcpClient();
                listener.Stop();
                SslStream stream = new SslStream(client.GetStream(), false);
                // The test authenticates with TLS 1.0, asks for no client certificate and skips
                // the revocation check.
                stream.AuthenticateAsServer(cert, false, SslProtocols.Tls, false);
                using (Peer peer = new Peer(client, stream))
                {
                    SecurityEvent.Logon("bob", "0x6b1", "127.0.0.41");
                    // A forwarded logon arrives unrequested, so the test reads up to the closing
                    // SSOAuth tag rather than SSOServer.
                    Assert.StartsWith("<SSOAuth><AddUserInfo id=\"0x6b1\" name=\"bob\" ip=\"127.0.0.41\"", peer.Read("</SSOAuth>"));
                    Assert.Contains("fullName=\"Bob Jones\"", peer.Request("<SSOClient><LookupIP ip=\"127.0.0.41\"/></SSOClient>"));
                }
            }
        }

        /// <summary>
        /// A new log watch is taken before each dump, so only that dump's entries count. The method
        /// returns false instead of asserting, so Until can call it repeatedly.
        /// </summary>
        private static bool DumpContains(ServiceRun service, string sText)
        {
            ApplicationLog log = new ApplicationLog();
            service.Controller.bDumpDictionary();
            return log.Contains(sText);
        }
    }
}

extern alias ConfigTool;

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using ConfigTool::SSOAuthConfig;
using Xunit;

// The service's record, the user store and the event logs are shared by the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SSOAuth.Tests
{
    /// <summary>
    /// The service started as its README starts it: its executable in a folder of its own, with the
    /// configuration file that the configuration tool writes beside it.
    /// </summary>
    public sealed class ServiceRun : IDisposable
    {
        public readonly string Folder;
        public readonly SSOAuthController Controller = new SSOAuthController();
        public readonly Process Process;

        public ServiceRun(ConfigFile config, string sExeName = "GTA-SSOAuth.exe")
        {
            Folder = Path.Combine(Path.GetTempPath(), "ssoauth-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            string sExe = Path.Combine(Folder, sExeName);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GTA-SSOAuth.exe"), sExe);
            if (config != null)
            {
                config.vWriteConfiguration(Path.Combine(Folder, "GTA-SSOAuth.conf"));
            }
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + sExe + "\"");
            startInfo.UseShellExecute = false;
            Process = Process.Start(startInfo);
        }

        public void WaitUntilRunning()
        {
            // Until the new process has recorded itself, the controller finds no service.
            Until(() => { try { return Controller.IsServiceRunning(); } catch (InvalidOperationException) { return false; } },
                "the service to run");
        }

        public void Dispose()
        {
            if (!Process.HasExited)
            {
                Controller.bServiceStop();
                if (!Process.WaitForExit(30000))
                {
                    Process.Kill();
                }
            }
            Process.Dispose();
            Directory.Delete(Folder, true);
        }

        public static ConfigFile Config(bool bModeServer, UInt16 port)
        {
            ConfigFile config = new ConfigFile();
            config.ModeServer(bModeServer);
            config.Port(port);
            config.RemoteAddress("localhost");
            return config;
        }

        public static UInt16 FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            UInt16 port = (UInt16)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void Until(Func<bool> condition, string sWhat)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + sWhat);
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>
    /// The Application log from the moment this watch was made; one that does not exist yet is empty.
    /// </summary>
    public sealed class ApplicationLog
    {
        private readonly int m_iStart = EventLog.Exists("Application") ? new EventLog("Application").Entries.Count : 0;

        public bool Contains(string sText)
        {
            if (!EventLog.Exists("Application"))
            {
                return false;
            }
            EventLogEntryCollection entries = new EventLog("Application").Entries;
            for (int i = m_iStart; i < entries.Count; i++)
            {
                // Mono's file event log throws for an entry that another process is still writing, or
                // that a thread aborted in mid-write left cut off for good: pass over it; the next
                // poll reads it again.
                try
                {
                    if (entries[i].Message.Contains(sText))
                    {
                        return true;
                    }
                }
                catch (NullReferenceException)
                {
                }
            }
            return false;
        }

        public void WaitFor(string sText)
        {
            ServiceRun.Until(() => Contains(sText), "\"" + sText + "\" in the Application log");
        }
    }

    public static class SecurityEvent
    {
        /// <summary>
        /// Writes one Security-log event through the logon auditing stand-in.
        /// </summary>
        public static void Write(params string[] args)
        {
            string sScript = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "..", "..", "..", "..", "stubs", "security-event.csx");
            ProcessStartInfo startInfo = new ProcessStartInfo("csharp",
                "-s \"" + sScript + "\" \"" + string.Join("\" \"", args) + "\"");
            startInfo.UseShellExecute = false;
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        public static void Logon(string sUser, string sLogonId, string sAddress)
        {
            Write("4624", sUser, "EXAMPLE", sLogonId, "WS-" + sUser, "{" + Guid.NewGuid() + "}", sAddress);
        }
    }

    /// <summary>
    /// One end of the service's XML over TLS link.
    /// </summary>
    public sealed class Peer : IDisposable
    {
        private readonly TcpClient m_client;
        public readonly SslStream Stream;

        public Peer(TcpClient client, SslStream stream)
        {
            m_client = client;
            Stream = stream;
        }

        public static Peer Connect(UInt16 port)
        {
            TcpClient client = new TcpClient("localhost", port);
            SslStream stream = new SslStream(client.GetStream(), false);
            stream.AuthenticateAsClient("localhost", null, SslProtocols.Tls12, false);
            return new Peer(client, stream);
        }

        public void Send(string sMessage)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(sMessage);
            Stream.Write(bytes, 0, bytes.Length);
            Stream.Flush();
        }

        /// <summary>
        /// Reads until the text read so far ends with sEnd.
        /// </summary>
        public string Read(string sEnd)
        {
            StringBuilder sb = new StringBuilder();
            byte[] buffer = new byte[8192];
            m_client.ReceiveTimeout = 30000;
            while (!sb.ToString().EndsWith(sEnd))
            {
                int bytes = Stream.Read(buffer, 0, buffer.Length);
                Assert.True(bytes > 0, "Link closed before " + sEnd + ": " + sb);
                sb.Append(Encoding.UTF8.GetString(buffer, 0, bytes));
            }
            return sb.ToString();
        }

        public string Request(string sMessage)
        {
            Send(sMessage);
            return Read("</SSOServer>");
        }

        public void Dispose()
        {
            Stream.Dispose();
            m_client.Close();
        }
    }
}

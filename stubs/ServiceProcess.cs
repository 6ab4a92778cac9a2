// Stand-in for the Windows Service Control Manager (System.ServiceProcess), which these machines lack:
// Mono's ServiceBase.Run does not run a service, and its ServiceController throws on Linux. It is
// compiled into both programs in place of the System.ServiceProcess reference on builds that are not
// on Windows, and holds only the members that they call.
// ServiceBase.Run records the service in a file named after it in the temp folder (the executable's
// full path, then a 127.0.0.1 port) and takes control requests on that port, one line each: a number
// is a custom command, "stop" stops the service. ServiceController finds the service by that file.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public class ServiceBase : Component
    {
        private TcpListener m_listener = null;
        private bool m_bStopped = false;

        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnCustomCommand(int command)
        {
        }

        /// <summary>
        /// Runs OnStop and ends Run.
        /// </summary>
        public void Stop()
        {
            OnStop();
            m_bStopped = true;
            if (m_listener != null)
            {
                m_listener.Stop();
            }
        }

        /// <summary>
        /// Starts the service, records it and answers control requests until it stops, then
        /// records it as stopped.
        /// </summary>
        public static void Run(ServiceBase service)
        {
            string sRecord = RecordFile(service.ServiceName);
            string sPath = Assembly.GetEntryAssembly().Location;

            service.m_listener = new TcpListener(IPAddress.Loopback, 0);
            service.m_listener.Start();
            // As under the Service Control Manager, the service reads as running only once OnStart
            // has returned.
            service.OnStart(new string[0]);
            WriteRecord(sRecord, sPath, ((IPEndPoint)service.m_listener.LocalEndpoint).Port.ToString());

            while (!service.m_bStopped)
            {
                TcpClient client;
                try
                {
                    client = service.m_listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    break;
                }
                using (client)
                {
                    try
                    {
                        StreamReader reader = new StreamReader(client.GetStream());
                        string sLine = reader.ReadLine();
                        int iCommand;
                        if (sLine == "stop")
                        {
                            service.Stop();
                        }
                        else if (int.TryParse(sLine, out iCommand))
                        {
                            service.OnCustomCommand(iCommand);
                        }
                        else
                        {
                            // A status query connects and sends nothing.
                            continue;
                        }
                        StreamWriter writer = new StreamWriter(client.GetStream());
                        writer.WriteLine("done");
                        writer.Flush();
                    }
                    catch (IOException)
                    {
                    }
                }
            }
            service.m_listener.Stop();
            WriteRecord(sRecord, sPath);
        }

        /// <summary>
        /// Written beside the record and renamed over it, so that a reader never finds it empty.
        /// </summary>
        private static void WriteRecord(string sRecord, params string[] lines)
        {
            File.WriteAllLines(sRecord + ".new", lines);
            if (File.Exists(sRecord))
            {
                File.Replace(sRecord + ".new", sRecord, null);
            }
            else
            {
                File.Move(sRecord + ".new", sRecord);
            }
        }

        internal static string RecordFile(string sServiceName)
        {
            return Path.Combine(Path.GetTempPath(), sServiceName + ".service");
        }
    }

    public class ServiceController : Component
    {
        private string m_sName;
        private ServiceControllerStatus? m_status = null;

        public ServiceController(string name)
        {
            m_sName = name;
        }

        /// <summary>
        /// Read once, then kept until Refresh. Throws InvalidOperationException for a service that
        /// was never recorded.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (m_status == null)
                {
                    m_status = ServiceControllerStatus.Stopped;
                    int iPort = Port();
                    if (iPort != 0)
                    {
                        try
                        {
                            new TcpClient("127.0.0.1", iPort).Close();
                            m_status = ServiceControllerStatus.Running;
                        }
                        catch (SocketException)
                        {
                        }
                    }
                }
                return m_status.Value;
            }
        }

        public void Refresh()
        {
            m_status = null;
        }

        /// <summary>
        /// Starts the recorded executable under mono in the background, with this process's
        /// environment.
        /// </summary>
        public void Start()
        {
            string sPath = File.ReadAllLines(Record())[0];
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + sPath + "\"");
            startInfo.UseShellExecute = false;
            Process.Start(startInfo).Dispose();
        }

        public void Stop()
        {
            Control("stop");
        }

        public void ExecuteCommand(int command)
        {
            Control(command.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            Refresh();
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
                Refresh();
            }
        }

        /// <summary>
        /// Sends one control request and waits until the service has handled it.
        /// </summary>
        private void Control(string sRequest)
        {
            int iPort = Port();
            if (iPort == 0)
            {
                throw new InvalidOperationException("Service " + m_sName + " is not running.");
            }
            using (TcpClient client = new TcpClient("127.0.0.1", iPort))
            {
                StreamWriter writer = new StreamWriter(client.GetStream());
                writer.WriteLine(sRequest);
                writer.Flush();
                new StreamReader(client.GetStream()).ReadLine();
            }
            Refresh();
        }

        private string Record()
        {
            string sRecord = ServiceBase.RecordFile(m_sName);
            if (!File.Exists(sRecord))
            {
                throw new InvalidOperationException("Service " + m_sName + " was not found on computer '.'.");
            }
            return sRecord;
        }

        /// <summary>
        /// The recorded control port, or 0 for a stopped service.
        /// </summary>
        private int Port()
        {
            string[] lines = File.ReadAllLines(Record());
            int iPort = 0;
            if (lines.Length > 1)
            {
                int.TryParse(lines[1], out iPort);
            }
            return iPort;
        }
    }
}

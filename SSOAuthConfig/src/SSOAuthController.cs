using System;
using System.ServiceProcess;

namespace SSOAuthConfig
{
    /// <summary>
    /// Controls the service through the Service Control Manager.
    /// </summary>
    public class SSOAuthController
    {
        /// <summary>
        /// Long enough for the service's stop, which gives its server five seconds.
        /// </summary>
        private static readonly TimeSpan m_timeout = TimeSpan.FromSeconds(30);
        private ServiceController m_serviceController;

        public SSOAuthController()
        {
            m_serviceController = new ServiceController("GTA SSOAuth");
        }

        /// <summary>
        /// Throws InvalidOperationException when the service is not installed.
        /// </summary>
        public bool IsServiceRunning()
        {
            m_serviceController.Refresh();
            return m_serviceController.Status == ServiceControllerStatus.Running;
        }

        public bool bServiceStart()
        {
            try
            {
                m_serviceController.Start();
                m_serviceController.WaitForStatus(ServiceControllerStatus.Running, m_timeout);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool bServiceStop()
        {
            try
            {
                m_serviceController.Stop();
                m_serviceController.WaitForStatus(ServiceControllerStatus.Stopped, m_timeout);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Custom command 128: the service writes its records to the event log.
        /// </summary>
        public bool bDumpDictionary()
        {
            return bExecuteCommand(128);
        }

        /// <summary>
        /// Custom command 130: the service empties its store.
        /// </summary>
        public bool bClearDictionary()
        {
            return bExecuteCommand(130);
        }

        private bool bExecuteCommand(int command)
        {
            try
            {
                m_serviceController.ExecuteCommand(command);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

using System;
using System.ServiceProcess;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;

namespace SSOAuth
{
    /// <summary>
    /// A .NET Service that contains the Security Listener and Communications Manager
    /// </summary>
    public class SSOAuthWinService : System.ServiceProcess.ServiceBase
    {
        #region Fields and Constructor

        /// <summary>
        /// The required designer container
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// The service's database worker thread
        /// </summary>
        private Thread m_dbThread = null;
        /// <summary>
        /// The service's communication management thread
        /// </summary>
        private Thread m_commThread = null;
        /// <summary>
        /// The service's communications manager
        /// </summary>
        private CommManager m_commManager = null;
        /// <summary>
        /// The service's security log listener
        /// </summary>
        private SecurityEventListener m_ssoSecurityEventListener = null;
        /// <summary>
        /// The service's user data management
        /// </summary>
        private UserDB m_userDB = null;
        /// <summary>
        /// The service's event log
        /// </summary>
        private System.Diagnostics.EventLog m_ssoEventLog = null;
        /// <summary>
        /// The service's relative path, used to locate configuration files
        /// </summary>
        private string m_sRelativePath = null;
        /// <summary>
        /// The service's operating mode
        /// </summary>
        private int m_bModeServer = 1;
        /// <summary>
        /// The service's user information time-to-live
        /// </summary>
        private double m_dValidSeconds = 28800;
        /// <summary>
        /// The port number the service communicates on
        /// </summary>
        private int m_iPort = 8443;
        /// <summary>
        /// The remote address the service client will connect to
        /// </summary>
        private string m_sRemoteAddress = null;
        /// <summary>
        /// The certificate the service will use to encrypt communications
        /// </summary>
        private string m_sCertSubject = null;
        /// <summary>
        /// Indicates if the service is shutting down
        /// </summary>
        private int m_bShuttingDown = 0;

        public static string m_appName = "GTA SSOAuth";
        public static string m_eventLogName = "GTA";
        public static string m_description = "GTA Single Sign-On authentication service, " +
            "collects user information via Active Directory " +
            "to control access on GB-OS systems.";

        /// <summary>
        /// If Initialize throws, the service base is disposed before the exception leaves the
        /// constructor.
        /// </summary>
        public SSOAuthWinService()
        {
            bool bInitialized = false;
            try
            {
                InitializeComponent();
                Initialize();

                bInitialized = true;
            }
            finally
            {
                if (!bInitialized) {
                    base.Dispose(true);
                }
            }
        }
        #endregion
        #region Service Members

        ///<summary>
        /// Implements Onstart event for the service
        /// Applies the configuration and starts the database
        /// and communication threads
        ///</summary>
        protected override void OnStart(string[] args)
        {
            // The configuration file is looked up beside the executable, using the prefix set in
            // Initialize. A missing file or failed parse logs an error and stops the service
            // before any thread starts.
            string sConfFile = this.m_sRelativePath + "GTA-SSOAuth.conf";

            if( !System.IO.File.Exists(sConfFile) )
            {  
                m_ssoEventLog.WriteEntry("Unable to find configuration file: " + sConfFile,
                    System.Diagnostics.EventLogEntryType.Error);
                Stop();
                return;
            }

            int bRes = ApplyConfiguration();
            if (bRes == 0)
            {
                m_ssoEventLog.WriteEntry("Unable to apply configuration",
                    System.Diagnostics.EventLogEntryType.Error);
                Stop();
                return;
            }
            if (m_ssoSecurityEventListener != null)
            {
                m_ssoSecurityEventListener.Dispose();
            }
            m_ssoSecurityEventListener = new SecurityEventListener(m_bModeServer);
            // A new thread is made only when none exists or the last one has ended or never
            // started. This keeps a repeated start from running two expiry loops.
            if( (m_dbThread == null) ||
                ((m_dbThread.ThreadState & (System.Threading.ThreadState.Stopped | System.Threading.ThreadState.Unstarted)) != 0))
            {
                /* Create a new thread */
                m_dbThread = new Thread(new
                    ThreadStart(SSOAuthDBThread));
                m_dbThread.Start();
            }

            /* Restart Communications */
            if ((m_commThread == null) ||
                ((m_commThread.ThreadState &
                    (System.Threading.ThreadState.Stopped | System.Threading.ThreadState.Unstarted)) != 0))
            {
                /* Create a new thread */
                m_commThread = new Thread(new
                    ThreadStart(SSOAuthCommThread));
                m_commThread.Start();
            }
        }

        ///<summary>
        /// Implements OnStop handler for service.
        /// Stops the database and communication threads
        ///</summary>
        protected override void OnStop()
        {
            // Set first so that both threads' ThreadAbortException handlers treat the abort as
            // expected and do not log it as an error.
            m_bShuttingDown = 1;
            /* Clean up threads */
            if ((m_dbThread != null)
                && m_dbThread.IsAlive)
            {
                /* Bypassing delegates can cause major headaches */
                m_dbThread.Abort();
                // Waits at most 500 ms. Stopping continues even if the thread has not ended.
                m_dbThread.Join(500);
            }

            if ((m_commThread != null)
                && m_commThread.IsAlive)
            {
                if ((m_commManager != null) &&
                (m_bModeServer != 0))
                {
                    // In server mode the server is stopped and given 5 seconds before the thread
                    // is aborted. Client mode aborts at once.
                    m_commManager.vServerStop();
                    Thread.Sleep(5000);
                }
                /* Bypassing delegates can cause major headaches */
                m_commThread.Abort();
                m_commThread.Join(500);
            }
        }

        /// <summary>
        /// The service control manager only passes custom codes from 128 to 255. 128 dumps the
        /// store to the log, 129 rereads configuration, 130 empties the store and 131 drops expired
        /// records. Any other code is logged.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            switch (command)
            {
                case 128:
                {
                    if (m_userDB != null)
                    {
                        m_userDB.DumpDictionaryToLog();
                    }
                }
                break;

            case 129:
                // Only the lifetime reaches the store at once. Mode, port, address and certificate
                // take effect on the next communication thread start.
                ApplyConfiguration();
                break;

            case 130:
                {
                    if (m_userDB != null)
                    {
                        m_userDB.ClearDictionary();
                    }
                }
                break;

            case 131:
                {
                    if (m_userDB != null)
                    {
                        m_userDB.RemoveExpiredEntries();
                    }
                }
                break;

            default:
                m_ssoEventLog.WriteEntry("Custom service command (" + command +
                    ") not recognized.");
                break;
            }
        }
        #endregion
        #region Service Helper Methods

        /// <summary>
        /// Reads "key=value" lines and skips blank lines and lines starting with '#'. Keys match
        /// case-insensitively. The value is everything after the first '=', so "cert=a=b" gives
        /// "a=b". Nothing is trimmed, so "port = 8443" has the key "port " and is ignored as
        /// unknown. Unknown keys and bad mode values only log warnings. Returns 1 once the whole
        /// file is read.
        /// </summary>
        private int ParseConfiguration( string confFile )
        {
            int bRes = 0;
            /* Open file */
            if( !System.IO.File.Exists(confFile) )
            {
                m_ssoEventLog.WriteEntry("Unable to find configuration file: " +
                    confFile, System.Diagnostics.EventLogEntryType.Error);
                return bRes;
            }

            using( System.IO.StreamReader conf = new System.IO.StreamReader(confFile) )
            if( conf != null )
            {
                String line = conf.ReadLine();
                String sValue, sKey;
                int nPos;
                while( line != null )
                {
                    if( !String.IsNullOrEmpty(line) && line[0] != '#' )
                    {
                        if (!line.Contains("="))
                        {
                            m_ssoEventLog.WriteEntry(
                                "Ignoring invalid configuration line: " + line,
                                System.Diagnostics.EventLogEntryType.Warning);
                        }
                        else
                        {
                            nPos = line.IndexOf("=");
                            sKey = line.Substring( 0, nPos );
                            sValue = line.Substring( nPos + 1 );
                            if( String.Compare(sKey, "mode", true) == 0 )
                            {
                                if( String.Compare( sValue, "server", true ) == 0 )
                                {
                                    m_bModeServer = 1;
                                }
                                else if( String.Compare( sValue, "client", true ) == 0 )
                                {
                                    m_bModeServer = 0;
                                }
                                else
                                {
                                    m_ssoEventLog.WriteEntry("Invalid option value: " +
                                        line, System.Diagnostics.EventLogEntryType.Warning);
                                }
                            }
                            else if( String.Compare( sKey, "validDuration", true ) == 0 )
                            {
                                // A non-number makes Parse throw. ApplyConfiguration catches it,
                                // and settings read before this line stay in effect. The value is
                                // in seconds, and the default 28800 is 8 hours.
                                m_dValidSeconds = double.Parse( sValue );
                            }
                            else if( String.Compare( sKey, "port", true ) == 0 )
                            {
                                m_iPort = Int32.Parse( sValue );
                            }
                            else if( String.Compare( sKey, "remoteAddress", true ) == 0 )
                            {
                                m_sRemoteAddress = sValue;
                            }
                            else if( String.Compare( sKey, "cert", true ) == 0 )
                            {
                                m_sCertSubject = sValue;
                            }
                            else
                            {
                                m_ssoEventLog.WriteEntry("Ignoring unknown option: " + sKey,
                                    System.Diagnostics.EventLogEntryType.Warning);
                            }
                        }
                    }

                    line = conf.ReadLine();
                }

                conf.Close();
                conf.Dispose();
                bRes = 1;
            }
            return bRes;
        }

        ///<summary>
        /// Called to apply the configuration file
        ///</summary>
        private int ApplyConfiguration()
        {
            int retVal = 0;
            try
            {
                String sConfFile = this.m_sRelativePath + "GTA-SSOAuth.conf";
                if( ParseConfiguration( sConfFile ) != 0 )
                {
                    if (m_userDB != null)
                    {
                        m_userDB.SecondsValid(m_dValidSeconds);
                    }
                    retVal = 1;
                }
            }
            catch(Exception e)
            {
                m_ssoEventLog.WriteEntry("Unable to apply configuration: " + e.ToString(),
                    System.Diagnostics.EventLogEntryType.Error);
            }
            return retVal;
        }
        ///<summary>
        /// Initialize the new instance of the service object.
        ///</summary>	
        private void Initialize()
        {
            /* Force singleton instances to be constructed */
            String[] sArgs = Environment.GetCommandLineArgs();
            /* Get substring containing executable's relative path */
            int nPos = sArgs[0].LastIndexOfAny(new char[] { '\\', '/' }) + 1;
            // The security log listener is built in OnStart, once the configured mode is known.
            m_commManager = CommManager.GetInstance();
            m_ssoEventLog = SSOAuthEventLog.GetInstance();
            m_userDB = UserDB.GetInstance();

            m_dbThread = null;

            // These defaults apply until the configuration file is parsed.
            m_bModeServer = 1;
            m_dValidSeconds = 28800;
            m_iPort = 8443;
            m_bShuttingDown = 0;
            m_sRemoteAddress = null;
            m_sCertSubject = null;

            // Keeps the argument up to the executable's file name, which is the directory with its
            // trailing separator, or "" for a bare file name.
            m_sRelativePath = sArgs[0].Substring(0, nPos);
        }
        ///<summary>
        /// Required method for the IDesigner where you
        /// modify the contents of this method with the
        /// code editor
        ///</summary>
        private void InitializeComponent()
        {
            this.ServiceName = "GTA SSOAuth";
        }
        ///<summary>
        /// SSOAuthDBThread , the thread execution begins and ends here.
        ///</summary>	
        private void SSOAuthDBThread()
        {
            try
            {
                while (true)
                {
                    /* Sleeps for 60 seconds */
                    System.Threading.Thread.Sleep(60 * 1000);
                    if (m_userDB != null)
                    {
                        /* Time to perform removal */
                        m_userDB.RemoveExpiredEntries();
                    }
                }
            }
            catch (System.Threading.ThreadAbortException ta)
            {
                // An abort outside shutdown is unexpected, so only that case is logged.
                if (m_bShuttingDown == 0)
                {
                    m_ssoEventLog.WriteEntry("[SSOAuthWinService.cpp:349]  " +
                        ta.ToString(), System.Diagnostics.EventLogEntryType.Error);
                }
            }
            catch (Exception e)
            {
                m_ssoEventLog.WriteEntry("[SSOAuthWinService.cpp:354]  " +
                    e.ToString(), System.Diagnostics.EventLogEntryType.Error);
            }

        }

        ///<summary>
        /// SSOAuthCommThread , the thread execution begins and ends here.
        ///</summary>	
        private void SSOAuthCommThread()
        {
            try
            {
                if (m_bModeServer != 0)
                {
                    m_commManager.vServerStart(
                        m_sCertSubject, m_iPort
                    );
                }
                else
                {
                    m_commManager.vClientConnect(
                        m_sRemoteAddress, m_iPort
                    );
                }
            }
            catch (System.Threading.ThreadAbortException ta)
            {
                if (m_bShuttingDown == 0)
                {
                    m_ssoEventLog.WriteEntry("[SSOAuthWinService.cpp:370]  " +
                        ta.ToString(), System.Diagnostics.EventLogEntryType.Error);
                }
            }
            catch (Exception e)
            {
                m_ssoEventLog.WriteEntry("[SSOAuthWinService.cpp:375]  " +
                    e.ToString(), System.Diagnostics.EventLogEntryType.Error);
            }
        }
        #endregion
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose( bool disposing )
        {
            // base.Dispose runs even if releasing one of these members throws.
            if( disposing )
            {
                try
                {
                    if (components != null) 
                    {
                        components.Dispose();
                    }
                    if (m_ssoSecurityEventListener != null)
                    {
                        m_ssoSecurityEventListener.Dispose();
                    }
                    if (m_userDB != null)
                    {
                        m_userDB.Dispose();
                    }
                    if (m_commManager != null)
                    {
                        m_commManager.Dispose();
                    }
                    if (m_ssoEventLog != null)
                    {
                        m_ssoEventLog.Dispose();
                    }
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}

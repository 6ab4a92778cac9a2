/*
 * Subscribes to the Windows Security event log and turns logon and logoff entries into user
 * records in the shared UserDB store. Each new entry reaches OnLogEntry, which picks a parser by
 * event id. The parser reads the fields it needs by fixed position and drops machine accounts and
 * placeholder values. It then adds or removes the record through UserDB.GetInstance(). When the
 * mode flag is 0 (client), the same record is also sent as an XML message through CommManager.
 * Every constructor runs InitializeComponent and then Initialize, and disposes the object if
 * either throws.
 */
using System;
using System.Security.Permissions;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;
using System.Diagnostics;

namespace SSOAuth
{
    /// <summary>
    /// Listens to the Security event log for logon events.
    /// </summary>
    #region SecurityEventListener Component
    public class SecurityEventListener : System.ComponentModel.Component
    {
        private System.ComponentModel.Container components;
        private EventLog m_securityLog;
        /// <summary>
        /// Operating mode copied from the constructor: any nonzero value keeps records local only,
        /// and 0 also forwards each change through CommManager.
        /// </summary>
        private int m_bModeServer;

        #region Constructors

        /// <summary>
        /// Adding itself to a non-null container lets that container dispose this listener along
        /// with its other components.
        /// </summary>
        public SecurityEventListener(System.ComponentModel.IContainer container, int bServerMode)
        {
            bool bInitialized = false;
            try
            {
                if (container != null)
                {
                    container.Add(this);
                }
                InitializeComponent();
                Initialize(bServerMode);
                bInitialized = true;
            }
            finally
            {
                if (!bInitialized)
                {
                    Dispose(true);
                }
            }
        }

        /// <summary>
        /// Without a mode argument the listener runs in server mode (1).
        /// </summary>
        public SecurityEventListener(System.ComponentModel.IContainer container)
        {
            bool bInitialized = false;
            try
            {
                if (container != null)
                {
                    container.Add(this);
                }
                InitializeComponent();
                Initialize(1);
                bInitialized = true;
            }
            finally
            {
                if (!bInitialized)
                {
                    Dispose(true);
                }
            }
        }

        /// <summary>
        /// The service builds its listener with this overload, once the configured mode is known.
        /// </summary>
        public SecurityEventListener(int bServerMode)
        {
            bool bInitialized = false;
            try
            {
                InitializeComponent();
                Initialize(bServerMode);
                bInitialized = true;
            }
            finally
            {
                if (!bInitialized)
                {
                    Dispose(true);
                }
            }
        }

        /// <summary>
        /// Parameterless form, with no container and server mode (1).
        /// </summary>
        public SecurityEventListener()
        {
            bool bInitialized = false;
            try
            {
                InitializeComponent();
                Initialize(1);
                bInitialized = true;
            }
            finally
            {
                if (!bInitialized)
                {
                    Dispose(true);
                }
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Runs for every new Security log entry. 528 and 540 carry their fields at older
        /// positions. 4624 uses newer positions and its own parser. 538 is a logoff in the older
        /// layout. All other ids are ignored.
        /// </summary>
        public void OnLogEntry(Object sender, System.Diagnostics.EntryWrittenEventArgs e)
        {
            EventLogEntry ev = e.Entry;
            int iEventId = ev.EventID;

            switch( iEventId )
            {
            case 528:
            case 540:
                ProcessLogon(ev);
                break;
            case 4624:
                ProcessLogon2k8(ev);
                break;
            case 538:
                ProcessLogoff(ev);
                break;
            }
        }

        /// <summary>
        /// EnableRaisingEvents must be true, or the EventLog never raises EntryWritten and
        /// OnLogEntry is never called.
        /// </summary>
        private void Initialize(Int32 bServerMode)
        {
            m_securityLog = new EventLog("Security");
            if (m_securityLog != null)
            {
                m_securityLog.EnableRaisingEvents = true;
                m_securityLog.EntryWritten += new System.Diagnostics.EntryWrittenEventHandler(this.OnLogEntry);
            }
            m_bModeServer = bServerMode;
        }

        private void ProcessLogon(EventLogEntry entry)
        {
            if ((entry != null) && (entry.ReplacementStrings != null))
            {
                string sIPAddress = entry.ReplacementStrings[13]; 
                string sTargetUserSid = entry.ReplacementStrings[6];
                string sTargetUserName = entry.ReplacementStrings[0];
                string sTargetDomainName = entry.ReplacementStrings[1];
                string sTargetLogonId = entry.ReplacementStrings[2];
                if (entry.EventID == 528)
                {
                    sIPAddress = "127.0.0.1";
                }

                // Skips entries whose user name is empty, "-" or contains "$" (so a name such as
                // "HOST$" is dropped), and entries whose address is empty or "-".
                if (!string.IsNullOrEmpty(sTargetUserName) &&
                    (sTargetUserName.CompareTo("-") != 0) &&
                    (!sTargetUserName.Contains("$")) &&
                    !string.IsNullOrEmpty(sIPAddress) &&
                    (sIPAddress.CompareTo("-") != 0))
                {
                    // The time stamp is stored in UTC because UserDB.RemoveExpiredEntries measures
                    // age against DateTime.UtcNow.
                    DateTime universalTime = entry.TimeGenerated.ToUniversalTime();
                    // The first argument here is the user SID. The 4624 path passes the
                    // workstation name in this slot, and the logoff path passes "".
                    UserInfo userNew = new UserInfo(sTargetUserSid, sIPAddress,
                        sTargetUserName, sTargetDomainName,
                        sTargetLogonId, universalTime);

                    // UpdateItem keys the store by address, so a later logon from the same address
                    // replaces the earlier user's record.
                    UserDB.GetInstance().UpdateItem(userNew);

                    if (m_bModeServer == 0)
                    {
                        // Client mode also reports the new record to the other end as an
                        // "AddUserInfo" message.
                        CommManager.GetInstance().vSendClientMsg(userNew.ToXML("AddUserInfo"));
                    }

                    if (userNew != null)
                        userNew.Dispose();
                }
            }
        }

        private void ProcessLogon2k8(EventLogEntry entry)
        {
            if ((entry != null) && (entry.ReplacementStrings != null))
            {
                // 4624 entries keep the user, domain, logon id, workstation, logon GUID and
                // address at these later positions.
                string sTargetUserName = entry.ReplacementStrings[5];
                string sTargetDomainName = entry.ReplacementStrings[6];
                string sTargetLogonId = entry.ReplacementStrings[7];
                string sWorkstationName = entry.ReplacementStrings[11];
                string sLogonGuid = entry.ReplacementStrings[12];
                string sIPAddress = entry.ReplacementStrings[18];

                // Same filter as the older logon path, plus a skip for entries whose logon GUID
                // field contains the all-zero GUID text.
                if (!string.IsNullOrEmpty(sTargetUserName) &&
                    (sTargetUserName.CompareTo("-") != 0) &&
                    (!sLogonGuid.Contains("00000000-0000-0000-0000-000000000000")) &&
                    (!sTargetUserName.Contains("$")) &&
                    !string.IsNullOrEmpty(sIPAddress) &&
                    (sIPAddress.CompareTo("-") != 0))
                {
                    DateTime universalTime = entry.TimeGenerated.ToUniversalTime();
                    UserInfo userNew = new UserInfo(sWorkstationName, sIPAddress,
                        sTargetUserName, sTargetDomainName,
                        sTargetLogonId, universalTime);

                    UserDB.GetInstance().UpdateItem(userNew);

                    if (m_bModeServer == 0)
                    {
                        CommManager.GetInstance().vSendClientMsg(userNew.ToXML("AddUserInfo"));
                    }

                    if (userNew != null)
                        userNew.Dispose();
                }
            }
        }

        private void ProcessLogoff(EventLogEntry entry)
        {
            if ((entry != null) && (entry.ReplacementStrings != null))
            {
                string sTargetUserName = entry.ReplacementStrings[0];
                string sTargetDomainName = entry.ReplacementStrings[1];
                string sTargetLogonId = entry.ReplacementStrings[2];

                if (!string.IsNullOrEmpty(sTargetUserName) &&
                    (sTargetUserName.CompareTo("-") != 0) &&
                    (!sTargetUserName.Contains("$")))
                {
                    DateTime universalTime = entry.TimeGenerated.ToUniversalTime();
                    // The record has an empty address, so RemoveItem matches on user name, domain
                    // and logon id instead of on an address key.
                    UserInfo userNew = new UserInfo("", "",
                        sTargetUserName, sTargetDomainName,
                        sTargetLogonId, universalTime);

                    UserDB.GetInstance().RemoveItem(userNew);

                    if (m_bModeServer == 0)
                    {
                        // Client mode reports the logoff as a "RemoveUserInfo" message.
                        CommManager.GetInstance().vSendClientMsg(userNew.ToXML("RemoveUserInfo"));
                    }

                    if (userNew != null)
                        userNew.Dispose();
                }
            }
        }


        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            // Only an explicit Dispose releases the component container and the Security log. The
            // finalizer path just calls the base class.
            if (disposing)
            {
                try
                {
                    if (components != null)
                    {
                        components.Dispose();
                    }
                    if (m_securityLog != null)
                    {
                        m_securityLog.Dispose();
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


        private void InitializeComponent()
        {
            //
            // Object construction
            //
            this.components = new System.ComponentModel.Container();
        }
        #endregion

    }
    #endregion

    // SecurityEventListener
}

/*
 * A process-wide store of logged-on user records, keyed by computer address and shared by the
 * event listener, the service's cleanup thread and its custom commands. Before a record is stored,
 * Active Directory is queried for the user's full name, group memberships and primary group. Every
 * read or change of the dictionary takes the static mutexArray. Records age out once their UTC
 * time stamp is older than SecondsValid() seconds. The single instance comes from GetInstance,
 * because the constructor is private.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.DirectoryServices;

namespace SSOAuth
{
    public class UserDB : System.IDisposable
    {
        /// <summary>
        /// Maps a computer address to the last user record seen from it, so each address holds at
        /// most one record.
        /// </summary>
        private Dictionary<string, UserInfo> m_ArrayUserInfo;
        /// <summary>
        /// Record lifetime in seconds. It is 0 until SecondsValid(double) sets it.
        /// </summary>
        private double m_dSecondsValid;
        /// <summary>
        /// mutexClass guards only the creation of the singleton. mutexArray guards every access to
        /// the dictionary.
        /// </summary>
        static System.Threading.Mutex mutexClass = new System.Threading.Mutex();
        static System.Threading.Mutex mutexArray = new System.Threading.Mutex();

        private static UserDB instance = null;

        /// <summary>
        /// Double-checked creation: the unlocked null test avoids the mutex once the instance
        /// exists, and the second test inside the mutex stops two first callers from both
        /// constructing one.
        /// </summary>
        public static UserDB GetInstance()
        {
            if (instance == null) {
                mutexClass.WaitOne();
                if( instance == null)
                {
                    instance = new UserDB();
                }
                mutexClass.ReleaseMutex();
            }

            return instance;
        }

        /// <summary>
        /// Escapes the LDAP filter metacharacters backslash, '*', '(', ')' and NUL as a backslash
        /// plus two hex digits, so a user name cannot change the filter's structure. For example,
        /// "a*b" becomes "a\2ab". Null is returned unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return value;
            }
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns 0 without touching Active Directory when the record has no address. A failed
        /// directory lookup is only logged, and the record is still stored with whatever fields it
        /// already had.
        /// </summary>
        public int UpdateItem(UserInfo userInfo)
        {
            String key = userInfo.ComputerIP();
            SSOAuthEventLog eventLog = SSOAuthEventLog.GetInstance();

            if (string.IsNullOrEmpty(key))
            {
                /* No key value, cannot do much */
                return 0;
            }

            // Query Active Directory for more information
            DirectorySearcher dsSearcher = null;
            DirectoryEntry deUser = null;
            string sPrimaryGroupID = null;

            try
            {
                dsSearcher = new DirectorySearcher();
                // User name search
                dsSearcher.Filter = "(|(&(objectCategory=Person)(sAMAccountName=" + EscapeLdapFilterValue(userInfo.UserName()) + ")))";
                dsSearcher.PropertiesToLoad.Add("primaryGroupID");
                dsSearcher.PropertiesToLoad.Add("memberOf");
                // Disable caching
                dsSearcher.CacheResults = false;
                dsSearcher.ReferralChasing = ReferralChasingOption.None;

                SearchResult result = dsSearcher.FindOne();

                if (result != null)
                {
                    ResultPropertyCollection resCollection = result.Properties;
                    deUser = result.GetDirectoryEntry();
                    // DirectoryEntry.Name is the relative name, so dropping the first three
                    // characters turns "CN=Jane Doe" into "Jane Doe".
                    userInfo.FullName(deUser.Name.Remove(0, 3));

                    if (resCollection.Contains("primaryGroupID"))
                    {
                        ResultPropertyValueCollection valCollection =
                            resCollection["primaryGroupID"];
                        if (valCollection.Count > 0)
                        {
                            sPrimaryGroupID = valCollection[0].ToString();
                        }
                    }

                    if (resCollection.Contains("memberOf"))
                    {
                        string sGroup;
                        ResultPropertyValueCollection valCollection =
                            resCollection["memberOf"];
                        System.Collections.IEnumerator res;
                        res = valCollection.GetEnumerator();
                        while(res.MoveNext())
                        {
                            // Each memberOf value is a distinguished name. Dropping the first
                            // three characters and everything from the first comma turns
                            // "CN=Sales,OU=Groups,DC=x" into "Sales".
                            sGroup = (string)res.Current;
                            /* CN=stuff, */
                            sGroup = sGroup.Remove(0, 3);
                            sGroup = sGroup.Remove(sGroup.IndexOf(','));
                            // Group names build up with a "|" after each one, so memberships Sales
                            // and Ops make the list "Sales|Ops|".
                            userInfo.MemberGroupList(userInfo.MemberGroupList() + sGroup + "|");
                        }
                    }
                }
                else
                {
                    eventLog.WriteEntry("Unable to find user: " + userInfo.UserName());
                }
            }
            catch (Exception ex)
            {
                eventLog.WriteEntry("[UserDB.cpp:115]  " + ex.ToString(),
                    System.Diagnostics.EventLogEntryType.Error);
            }

            // Disposing of these objects is important to prevent memory leaks
            if (deUser != null)
                deUser.Dispose();
            if (dsSearcher != null)
            {
                dsSearcher.Dispose();
                dsSearcher = null;
            }

            // The primary group is not listed in memberOf, so it is found by scanning all groups
            // for one whose primaryGroupToken equals the user's primaryGroupID.
            if (sPrimaryGroupID != null)
            {
                DirectoryEntry entry = null;
                SearchResultCollection groups = null;
                try
                {
                    dsSearcher = new DirectorySearcher();
                    // No user specified, query all groups
                    dsSearcher.Filter = "(objectClass=group)";
                    dsSearcher.PropertiesToLoad.Add("primaryGroupToken");
                    dsSearcher.CacheResults = false;
                    dsSearcher.ReferralChasing = ReferralChasingOption.None;

                    groups = dsSearcher.FindAll();

                    foreach (SearchResult result in groups)
                    {
                        ResultPropertyCollection resCollection = result.Properties;
                        // Only the current group's entry is kept, so the previous one is disposed
                        // before the next is fetched.
                        if (entry != null)
                            entry.Dispose();
                        entry = result.GetDirectoryEntry();
                        if (resCollection.Contains("primaryGroupToken"))
                        {
                            ResultPropertyValueCollection valCollection =
                                resCollection["primaryGroupToken"];
                            if ((valCollection.Count > 0) &&
                                (string.Compare(sPrimaryGroupID, valCollection[0].ToString()) == 0))
                            {
                                // On the first matching token, the group's name without its first
                                // three characters becomes the primary group and the scan stops.
                                userInfo.Group(entry.Name.Remove(0, 3));
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    eventLog.WriteEntry("[UserDB.cpp:164]  " + ex.ToString(),
                        System.Diagnostics.EventLogEntryType.Error);
                }

                // Disposing of these objects is important to prevent memory leaks
                if (entry != null)
                    entry.Dispose();
                if (groups != null)
                    groups.Dispose();
                if (dsSearcher != null) 
                {
                    dsSearcher.Dispose();
                    dsSearcher = null;
                }
            }

            int retVal = 0;
            mutexArray.WaitOne();
            try
            {
                // Adds the record, or replaces any earlier record for the same address. Either way
                // the result is 1.
                if (m_ArrayUserInfo.ContainsKey(key))
                {               
                    /* Replace userInfo element */
                    m_ArrayUserInfo[key] = userInfo;
                    retVal = 1;
                }
                else
                {
                    /* Add userInfo to key entry */
                    m_ArrayUserInfo.Add(key, userInfo);
                    retVal = 1;
                }
                }
            catch (ArgumentException e)
            {
                eventLog.WriteEntry("[UserDB.cpp:198]  " + e.ToString(),
                    System.Diagnostics.EventLogEntryType.Error);
            }
            mutexArray.ReleaseMutex();

            return retVal;
        }

        public void ClearDictionary()
        {
            SSOAuthEventLog eventLog = SSOAuthEventLog.GetInstance();

            mutexArray.WaitOne();
            try
            {
                m_ArrayUserInfo.Clear();
            }
            catch (Exception ex)
            {
                eventLog.WriteEntry("[UserDB.cpp:324]  " + ex.ToString(),
                    System.Diagnostics.EventLogEntryType.Error);
            
            }
            mutexArray.ReleaseMutex();
        }

        /// <summary>
        /// Sets the lifetime that RemoveExpiredEntries compares against. The service sets it each
        /// time it applies its configuration.
        /// </summary>
        public void SecondsValid(double value)
        {
            m_dSecondsValid = value;
        }

        public double SecondsValid()
        {
            return m_dSecondsValid;
        }

        /// <summary>
        /// Returns the stored record for the address as an "UpdateUser" message and logs it. An
        /// empty key or an unknown address gives an empty string.
        /// </summary>
        public string ItemByIPToXML(string key)
        {
            StringBuilder sb = new StringBuilder();
            SSOAuthEventLog eventLog = SSOAuthEventLog.GetInstance();

            if (string.IsNullOrEmpty(key))
            {
                return sb.ToString();
            }
            UserInfo userInfo;
            mutexArray.WaitOne();
            try
            {
                if (m_ArrayUserInfo.TryGetValue(key, out userInfo))
                {
                    sb.Append(userInfo.ToXML("UpdateUser"));
                    eventLog.WriteEntry("ItemByIPToXML: " + sb.ToString());
                }
            }
            catch (ArgumentException ex)
            {
                eventLog.WriteEntry("[UserDB.cpp:450]  " + ex.ToString(),
                    System.Diagnostics.EventLogEntryType.Error);
            }
            finally
            {
                mutexArray.ReleaseMutex();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every record as an "UpdateUser" message, one after another. Returns an empty string for
        /// an empty store.
        /// </summary>
        public string AllItemsToXML()
        {
            StringBuilder sb = new StringBuilder();
            SSOAuthEventLog eventLog = SSOAuthEventLog.GetInstance();

            mutexArray.WaitOne();
            try
            {
                foreach (UserInfo userInfo in m_ArrayUserInfo.Values)
                {
                    sb.Append(userInfo.ToXML("UpdateUser"));
                }
            }
            catch (Exception e)
            {
                eventLog.WriteEntry("[UserDB.cpp:480]  " + e.ToString(),
                    System.Diagnostics.EventLogEntryType.Error);
            }
            mutexArray.ReleaseMutex();
            return sb.ToString();
        }

        /// <summary>
        /// With an address, removes the record stored under it if its user name matches, ignoring
        /// case. Without one, as a logoff gives, removes every record with the same user name,
        /// domain and logon ID.
        /// </summary>
        public void RemoveItem(UserInfo userInfo)
        {
            // ProcessLogoff passes an empty address, which takes the match-by-identity branch
            // below.
            String key = userInfo.ComputerIP();
            SSOAuthEventLog eventLog = SSOAuthEventLog.GetInstance();

            mutexArray.WaitOne();
            try
            {
                UserInfo stored;
                if (!string.IsNullOrEmpty(key))
                {
                    // With an address, the record is removed only when it still belongs to the
                    // same user. A newer logon from that address is kept.
                    if (m_ArrayUserInfo.TryGetValue(key, out stored) &&
                        (string.Compare(stored.UserName(), userInfo.UserName(), true) == 0))
                    {
                        m_ArrayUserInfo.Remove(key);
                    }
                }
                else
                {
                    RemoveWhere(delegate(UserInfo item)
                    {
                        return (string.Compare(item.UserName(), userInfo.UserName(), true) == 0) &&
                            (string.Compare(item.Domain(), userInfo.Domain(), true) == 0) &&
                            (string.Compare(item.LogonID(), userInfo.LogonID(), true) == 0);
                    });
                }
            }
            catch (Exception e)
            {
                eventLog.WriteEntry("[UserDB.cpp:520]  " + e.ToString(),
                    System.Diagnostics.EventLogEntryType.Error);
            }
            mutexArray.ReleaseMutex();
        }

        /// <summary>
        /// Writes each stored record's XML to the event log, or one entry saying the store is
        /// empty.
        /// </summary>
        public void DumpDictionaryToLog()
        {
            SSOAuthEventLog eventLog = SSOAuthEventLog.GetInstance();

            mutexArray.WaitOne();
            try
            {
                // The empty notice is written once. The loop then writes nothing, because there
                // are no values.
                if (m_ArrayUserInfo.Count == 0)
                {
                    eventLog.WriteEntry("User dictionary is empty");
                }
                foreach (UserInfo userInfo in m_ArrayUserInfo.Values)
                {
                    eventLog.WriteEntry("User dictionary: " + userInfo.ToXML("UpdateUser"));
                }
            }
            catch (Exception e)
            {
                eventLog.WriteEntry("[UserDB.cpp:550]  " + e.ToString(),
                    System.Diagnostics.EventLogEntryType.Error);
            }
            finally
            {
                mutexArray.ReleaseMutex();
            }
        }

        /// <summary>
        /// Removes each record whose time stamp is more than SecondsValid() seconds before now
        /// (UTC).
        /// </summary>
        public void RemoveExpiredEntries()
        {
            // The current time is taken once, so every record is measured against the same
            // instant.
            DateTime now = DateTime.UtcNow;
            SSOAuthEventLog eventLog = SSOAuthEventLog.GetInstance();

            mutexArray.WaitOne();
            try
            {
                RemoveWhere(delegate(UserInfo item)
                {
                    // With a lifetime of 28800, a record stamped 32400 seconds ago is removed and
                    // one stamped exactly 28800 seconds ago is kept, because the test is strictly
                    // greater. With the initial lifetime of 0, any record with any age at all is
                    // removed.
                    return (now - (DateTime)item.DateTimeStamp()).TotalSeconds > m_dSecondsValid;
                });
            }
            catch (Exception e)
            {
                eventLog.WriteEntry("[UserDB.cpp:580]  " + e.ToString(),
                    System.Diagnostics.EventLogEntryType.Error);
            }
            mutexArray.ReleaseMutex();
        }

        /// <summary>
        /// Removes every record that matches. The caller holds mutexArray.
        /// </summary>
        private void RemoveWhere(Predicate<UserInfo> match)
        {
            // Matching keys are collected first and removed afterwards, because removing entries
            // inside the foreach over the dictionary could invalidate its enumerator.
            List<string> keys = new List<string>();
            foreach (KeyValuePair<string, UserInfo> pair in m_ArrayUserInfo)
            {
                if (match(pair.Value))
                {
                    keys.Add(pair.Key);
                }
            }
            foreach (string key in keys)
            {
                m_ArrayUserInfo.Remove(key);
            }
        }

        #region IDisposable Members

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Release disposable objects used by this instance here.
                if (m_ArrayUserInfo != null)
                {
                    // The store is disposed only if it implements IDisposable.
                    IDisposable disposable = m_ArrayUserInfo as System.IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }

        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Private, so instances come only from GetInstance. The store starts empty with a lifetime
        /// of 0.
        /// </summary>
        private UserDB()
        {
            m_ArrayUserInfo = new System.Collections.Generic.Dictionary<string, UserInfo>();
            m_dSecondsValid = 0;
        }

        #endregion
    }
}

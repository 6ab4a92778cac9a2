/*
 * These tests check the record store and the listener that fills it. Records enter through
 * UpdateItem, are read back as XML by address, and leave through RemoveItem or expiry. The
 * listener turns security log entries into records. Every test shares the one instance from
 * GetInstance, so each test uses its own loopback addresses and logon ids to keep its records
 * apart.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace SSOAuth.Tests
{
    /// <summary>
    /// The rules of the user record store and of the security log listener that fills it.
    /// </summary>
    public class UserStoreTests
    {
        /// <summary>
        /// GetInstance gives a shared store, so records and the lifetime set by SecondsValid carry
        /// over between tests.
        /// </summary>
        private readonly UserDB m_store = UserDB.GetInstance();

        private static UserInfo User(string sName, string sLogonId, string sAddress, DateTime stamp)
        {
            // Arguments go in this order: computer, address, user name, domain, logon id, time
            // stamp. The domain is fixed as EXAMPLE.
            return new UserInfo("WS-" + sName, sAddress, sName, "EXAMPLE", sLogonId, stamp);
        }

        [Fact]
        public void RemoveItemWithAnAddressNeedsTheSameUserName()
        {
            m_store.UpdateItem(User("frank", "0x71", "127.0.0.61", DateTime.UtcNow));

            // A different user name at the same address leaves the record in place.
            m_store.RemoveItem(User("grace", "0x71", "127.0.0.61", DateTime.UtcNow));
            Assert.Contains("name=\"frank\"", m_store.ItemByIPToXML("127.0.0.61"));
            // The name is matched regardless of case, and the logon id is not compared when an
            // address is given.
            m_store.RemoveItem(User("FRANK", "0x99", "127.0.0.61", DateTime.UtcNow));
            Assert.Equal("", m_store.ItemByIPToXML("127.0.0.61"));
        }

        [Fact]
        public void RemoveItemWithoutAnAddressMatchesUserDomainAndLogonId()
        {
            m_store.UpdateItem(User("heidi", "0x81", "127.0.0.71", DateTime.UtcNow));
            m_store.UpdateItem(User("heidi", "0x82", "127.0.0.72", DateTime.UtcNow));

            // With an empty address, a domain that differs keeps the record.
            m_store.RemoveItem(new UserInfo("", "", "heidi", "OTHER", "0x81", DateTime.UtcNow));
            Assert.Contains("heidi", m_store.ItemByIPToXML("127.0.0.71"));
            // Name and domain match regardless of case here, but only the record with logon id
            // 0x81 goes.
            m_store.RemoveItem(new UserInfo("", "", "Heidi", "example", "0x81", DateTime.UtcNow));
            Assert.Equal("", m_store.ItemByIPToXML("127.0.0.71"));
            Assert.Contains("heidi", m_store.ItemByIPToXML("127.0.0.72"));
        }

        [Fact]
        public void ExpiryRemovesOnlyRecordsOlderThanTheLifetime()
        {
            m_store.SecondsValid(100);
            // With a 100 second lifetime, a record 95 seconds old stays and one 105 seconds old is
            // removed.
            m_store.UpdateItem(User("ivan", "0x91", "127.0.0.81", DateTime.UtcNow.AddSeconds(-95)));
            m_store.UpdateItem(User("judy", "0x92", "127.0.0.82", DateTime.UtcNow.AddSeconds(-105)));

            m_store.RemoveExpiredEntries();
            Assert.Contains("ivan", m_store.ItemByIPToXML("127.0.0.81"));
            Assert.Equal("", m_store.ItemByIPToXML("127.0.0.82"));
        }

        [Fact]
        public void ToXMLEscapesValuesAndWritesNullFieldsEmpty()
        {
            // A null computer and a null domain should come out as empty attributes.
            UserInfo user = new UserInfo(null, "127.0.0.1", "o'neil & <co> \"x\"", null, "0x1", DateTime.UtcNow);

            Assert.Equal("<SSOAuth><AddUserInfo id=\"0x1\" name=\"o&apos;neil &amp; &lt;co&gt; &quot;x&quot;\" " +
                "ip=\"127.0.0.1\" computer=\"\" domain=\"\" group=\"\" fullName=\"\" memberGroups=\"\" /></SSOAuth>",
                user.ToXML("AddUserInfo"));
        }

        [Fact]
        public void ListenerSkipsMachineAccountsMissingAddressesAndAZeroLogonGuid()
        {
            string sGuid = "{" + Guid.NewGuid() + "}";
            SecurityEvent.Write("4624", "PC01$", "EXAMPLE", "0xa1", "PC01", sGuid, "127.0.0.91");
            SecurityEvent.Write("4624", "kate", "EXAMPLE", "0xa2", "WS-kate", sGuid, "-");
            SecurityEvent.Write("4624", "liam", "EXAMPLE", "0xa3", "WS-liam", "{00000000-0000-0000-0000-000000000000}", "127.0.0.93");
            // The older layout stores its logons under the local address, whatever the event holds.
            SecurityEvent.Write("528", "mike", "EXAMPLE", "0xa4", "WS-mike", sGuid, "-");

            EventLogEntryCollection entries = new EventLog("Security").Entries;
            using (SecurityEventListener listener = new SecurityEventListener(1))
            {
                // This assumes the four writes above are the newest Security entries. They are
                // passed straight to OnLogEntry rather than waiting for the log event.
                for (int i = entries.Count - 4; i < entries.Count; i++)
                {
                    listener.OnLogEntry(null, new EntryWrittenEventArgs(entries[i]));
                }
            }
            Assert.Equal("", m_store.ItemByIPToXML("127.0.0.91"));
            Assert.DoesNotContain("kate", m_store.AllItemsToXML());
            Assert.Equal("", m_store.ItemByIPToXML("127.0.0.93"));
            Assert.Contains("name=\"mike\"", m_store.ItemByIPToXML("127.0.0.1"));
        }
    }
}

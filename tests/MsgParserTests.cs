/*
 * Feeds single XML messages to MsgParser and checks the integer that bProcessMsg returns, the
 * reply text, the shared UserDB store and the Application log.
 */
using Xunit;

namespace SSOAuth.Tests
{
    /// <summary>
    /// How the service reads a peer's message.
    /// </summary>
    public class MsgParserTests
    {
        /// <summary>
        /// Asserts the processing result before returning the parser, so callers can go on to
        /// inspect its reply.
        /// </summary>
        private static MsgParser Parsed(string sMessage, int bExpected)
        {
            MsgParser parser = new MsgParser(sMessage);
            Assert.Equal(bExpected, parser.bProcessMsg());
            return parser;
        }

        [Fact]
        public void UnknownElementGetsAnEmptyReadyReply()
        {
            // The test expects an element the parser does not know to get a reply made of an XML
            // declaration, a newline and an empty ready element.
            Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<SSOServer ready=\"true\"></SSOServer>",
                Parsed("<SSOClient><Hello ip=\"127.0.0.1\"/></SSOClient>", 1).ResponseString());
        }

        [Fact]
        public void UserMessageLackingAddressOrNameChangesNothing()
        {
            // The store is shared across the whole test run, so the test looks only at its own
            // addresses and names.
            UserDB store = UserDB.GetInstance();
            Parsed("<SSOClient><AddUserInfo id=\"0xb1\" name=\"nina\" ip=\"127.0.0.101\"/></SSOClient>", 1);

            Assert.Equal("", Parsed("<SSOClient><AddUserInfo id=\"0xb2\" name=\"oscar\"/></SSOClient>", 1).ResponseString());
            Parsed("<SSOClient><AddUserInfo id=\"0xb3\" ip=\"127.0.0.103\"/></SSOClient>", 1);
            // A removal that gives an address but no name is expected to leave the stored record
            // in place.
            Parsed("<SSOClient><RemoveUserInfo ip=\"127.0.0.101\"/></SSOClient>", 1);
            Assert.DoesNotContain("oscar", store.AllItemsToXML());
            Assert.Equal("", store.ItemByIPToXML("127.0.0.103"));
            Assert.Contains("name=\"nina\"", store.ItemByIPToXML("127.0.0.101"));
        }

        [Fact]
        public void MalformedXmlIsRejectedAndLogged()
        {
            // The log watch is taken before parsing, so only entries written by this message are
            // searched.
            ApplicationLog log = new ApplicationLog();

            Assert.Equal("", Parsed("<SSOClient><LoadAll></SSOClient>", 0).ResponseString());
            Assert.True(log.Contains("XML Message: <SSOClient><LoadAll></SSOClient>"));
        }
    }
}

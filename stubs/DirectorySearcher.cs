// Stand-in for the default search root of an Active Directory member machine, which Mono lacks: its
// parameterless DirectorySearcher has no search root, and FindOne throws. This one searches from
// Mono's default DirectoryEntry (the naming context of the LDAP server at localhost:389). Compiled
// into the service only on builds that are not on Windows, where it takes the place of the
// framework's class for the service's own code.
namespace SSOAuth
{
    public class DirectorySearcher : System.DirectoryServices.DirectorySearcher
    {
        public DirectorySearcher() : base(new System.DirectoryServices.DirectoryEntry())
        {
        }
    }
}

/*
 * Tests Operator's group and organizational-unit calls on the domain and on the local machine.
 * Both listing calls return two-column tables: column 0 holds the directory path and column 1 the
 * name. Column sorts either column so the checks do not depend on result order. Membership and
 * placement are checked afterwards through the System.DirectoryServices.AccountManagement API
 * rather than through Operator.
 */
using System.DirectoryServices.AccountManagement;
using Xunit;
using static DrareRia.V8AccountManagement.Tests.Standin;

namespace DrareRia.V8AccountManagement.Tests
{
    public class OperatorGroupTests
    {
        readonly IOperator op = Standin.Operator();

        [Fact]
        public void GetSecurityGroupsLeavesOutUsersGuestsAndDistributionGroups()
        {
            // Only these three names may come back, so users, guests and distribution groups must
            // all be filtered out.
            string[,] domain = Retry(() => op.GetSecurityGroups(Domain));
            Assert.Equal(new[] { "Accountants", "All Staff", "File Readers" }, Column(domain, 1));
            Assert.Contains("LDAP://CN=Accountants,CN=Users,DC=corp,DC=example,DC=com", Column(domain, 0));
            // An empty domain lists the local machine's groups.
            string[,] machine = Retry(() => op.GetSecurityGroups(""));
            Assert.Equal(new[] { "Administrators", "Backup Keepers" }, Column(machine, 1));
        }

        [Fact]
        public void AddUserToGroupsJoinsTheNamedGroupsAndLeavesTheOthers()
        {
            string sid = CreateUser(op, Domain, "Gina Groups");
            // After this call the user is in both named groups plus Domain Users.
            Change(() => op.AddUserToGroups(sid, new[] { "Accountants", "All Staff" }));
            Assert.Equal(new[] { "Accountants", "All Staff", "Domain Users" }, GroupsOf(sid, ContextType.Domain));
            Change(() => op.AddUserToGroups(sid, new[] { "File Readers" }));
            Assert.Equal(new[] { "Domain Users", "File Readers" }, GroupsOf(sid, ContextType.Domain));
        }

        [Fact]
        public void AddUserToGroupsInContextKeepsUsersOnThisMachine()
        {
            string sid = CreateUser(op, "", "keeper");
            // On the machine, joining a group by context must keep the Users membership that
            // CreateUser gave.
            Change(() => op.AddUserToGroupsInContext(sid, new[] { "Backup Keepers" }, ""));
            Assert.Equal(new[] { "Backup Keepers", "Users" }, GroupsOf(sid, ContextType.Machine));
        }

        [Fact]
        public void OrganizationalUnitsAreListedAndAUserMovesIntoOne()
        {
            // A null parent lists the top-level units, and a unit's path as parent lists only its
            // children.
            string[,] root = Retry(() => op.GetOrganizationalUnits(Domain, null));
            Assert.Equal(new[] { "Engineering", "Sales" }, Column(root, 1));
            string[,] sales = Retry(() => op.GetOrganizationalUnits(Domain, "LDAP://OU=Sales,DC=corp,DC=example,DC=com"));
            Assert.Equal(new[] { "LDAP://OU=Europe,OU=Sales,DC=corp,DC=example,DC=com" }, Column(sales, 0));
            string sid = CreateUser(op, Domain, "Max Mover");
            // A new account starts in the Users container until it is moved.
            Assert.Equal("LDAP://CN=Users,DC=corp,DC=example,DC=com", Retry(() => op.GetUserOrganizationalUnit(sid)));
            Change(() => op.MoveUserToOrganizationalUnit(sid, sales[0, 0]));
            Assert.Equal(sales[0, 0], Retry(() => op.GetUserOrganizationalUnit(sid)));
        }
    }
}

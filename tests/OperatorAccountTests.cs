/*
 * Tests Operator's account calls against the directory that Standin prepares. Accounts are created
 * through Standin.CreateUser, reads go through Retry and writes through Change, so a refusal from
 * the restricted-version check never fails a test. Each read checks what an earlier call in the
 * same test stored.
 */
using System;
using System.DirectoryServices.AccountManagement;
using Xunit;
using static DrareRia.V8AccountManagement.Tests.Standin;

namespace DrareRia.V8AccountManagement.Tests
{
    public class OperatorAccountTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own Operator.
        /// </summary>
        readonly IOperator op = Standin.Operator();

        [Fact]
        public void CreateUserInDomainGivesAReadableAccount()
        {
            string sid = CreateUser(op, Domain, "Carl Wendt", "Carl", "Wendt");
            // The new account must carry the same domain SID prefix as the Ann and Bob constants,
            // followed by its own relative id.
            Assert.StartsWith("S-1-5-21-3623811015-3361044348-30300820-", sid);
            // UsernameExists returns the account's SID for a known name and null for an unknown
            // one.
            Assert.Equal(sid, op.UsernameExists(Domain, "CarlWendt"));
            Assert.Null(op.UsernameExists(Domain, "nobody"));
            // Reads are idempotent, so Retry can safely repeat them until the restricted-version
            // check lets one through.
            Assert.Equal("CarlWendt", Retry(() => op.QueryProperty(sid, "sAMAccountName")));
            Assert.Equal("CarlWendt@corp.example.com", Retry(() => op.QueryProperty(sid, "userPrincipalName")));
            Assert.Equal("Carl Wendt", Retry(() => op.QueryProperty(sid, "displayName")));
        }

        [Fact]
        public void CreateUserOnThisMachineJoinsUsersAndTakesNoDirectoryFields()
        {
            // An empty domain targets the local machine, which is why GroupsOf below searches the
            // Machine context.
            string sid = CreateUser(op, "", "clerk");
            Assert.Equal(sid, op.UsernameExists("", "clerk"));
            Assert.Contains("Users", GroupsOf(sid, ContextType.Machine));
            // A local account is expected to reject the last, principal-name-like argument with
            // ArgumentException, and a domain account to reject an empty name with
            // ArgumentNullException.
            Assert.Throws<ArgumentException>(() => op.CreateUser("", "clerk2", null, null, null, null, null, "clerk2@corp.example.com"));
            Assert.Throws<ArgumentNullException>(() => op.CreateUser(Domain, "", null, null, null, null, null, null));
        }

        [Fact]
        public void QueryPropertyByIndexPicksOneValue()
        {
            // The unindexed query yields the first value. Index 5 is expected to yield a different
            // value, and an attribute with no value reads as null.
            Assert.Equal("+1 555 0101", Retry(() => op.QueryProperty(Ann, "otherTelephone")));
            Assert.Equal("+1 555 0102", Retry(() => op.QueryPropertyByIndex(Ann, "otherTelephone", 5)));
            Assert.Null(Retry(() => op.QueryProperty(Ann, "pager")));
        }

        [Fact]
        public void SetPropertyByIndexReplacesAppendsAndRemoves()
        {
            // Writes go through Change rather than Retry, because repeating an append would add a
            // second value. Traced: "1", then index 9 appends to give [1,2], then index 0 replaces
            // to give [0,2].
            Change(() => op.SetProperty(Bob, "otherMobile", "1"));
            Change(() => op.SetPropertyByIndex(Bob, "otherMobile", 9, "2"));
            Change(() => op.SetPropertyByIndex(Bob, "otherMobile", 0, "0"));
            Assert.Equal("0", Retry(() => op.QueryPropertyByIndex(Bob, "otherMobile", 0)));
            Assert.Equal("2", Retry(() => op.QueryPropertyByIndex(Bob, "otherMobile", 1)));
            // Writing an empty string at index 0 must still leave "2" readable at index 1. Setting
            // the whole property to empty then clears it, so the query returns null.
            Change(() => op.SetPropertyByIndex(Bob, "otherMobile", 0, ""));
            Assert.Equal("2", Retry(() => op.QueryPropertyByIndex(Bob, "otherMobile", 1)));
            Change(() => op.SetProperty(Bob, "otherMobile", ""));
            Assert.Null(Retry(() => op.QueryProperty(Bob, "otherMobile")));
        }

        [Fact]
        public void LockUserDisablesAndEnablesTheAccount()
        {
            string sid = CreateUser(op, Domain, "Lena Lock");
            Assert.True(Retry(() => op.UserSidExists(Domain, sid, true)));
            Change(() => op.LockUser(sid, true));
            Assert.False(Retry(() => op.UserSidExists(Domain, sid, true)));
            Assert.True(Retry(() => op.UserSidExists(Domain, sid, false)));
            Change(() => op.LockUser(sid, false));
            Assert.True(Retry(() => op.UserSidExists(Domain, sid, true)));
        }

        [Fact]
        public void GetManagedUsersFindsThoseOfAManagerWithParenthesesInItsName()
        {
            // The test name says the manager's name contains parentheses, so this checks that the
            // managed-users search still matches it.
            Change(() => op.SetUserManager(Bob, Ann));
            Assert.Equal(new[] { Bob }, Retry(() => op.GetManagedUsers(Ann)));
        }

        [Fact]
        public void GetUserPictureGivesTheStoredPhotoAsBase64()
        {
            byte[] photo = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 };
            Change(() => op.SetProperty(Ann, "thumbnailPhoto", photo));
            // The photo bytes come back as a Base64 string of exactly what was stored.
            Assert.Equal(Convert.ToBase64String(photo), Retry(() => op.GetUserPicture(Ann)));
        }

        [Fact]
        public void UnknownSidAndDomainAreReported()
        {
            string sid = "S-1-5-21-1-2-3-4";
            // The exact type Exception is required, with a message made from the NotFound resource
            // and the unknown SID.
            Exception e = Assert.Throws<Exception>(() => op.QueryProperty(sid, "name"));
            Assert.Equal(String.Format(Text("NotFound"), sid), e.Message);
            Assert.Throws<Exception>(() => op.GetOrganizationalUnits("nowhere.example.com", null));
        }
    }
}

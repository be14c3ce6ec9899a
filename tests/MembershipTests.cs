/*
 * Creates users in a new SQLite membership database through the static Membership API and checks
 * how the configured provider validates, locks out, changes, resets, updates and deletes them. The
 * constructor runs before each test, so every test starts from a freshly built database file.
 * Create sets the provider's static MelvanorCode before each CreateUser call. That shared static
 * is why the class sits in the "static settings" collection, whose tests xUnit does not run in
 * parallel. SQLiteQuery reads a stored value straight from the file, bypassing the provider.
 */
using System.IO;
using System.Linq;
using System.Web.Security;
using Melvanor.Common;
using Melvanor.Common.SQLite;
using Xunit;

namespace Melvanor.Tests
{
    /// <summary>
    /// Users handled as the settings manager and the web app handle them, through Membership and
    /// the provider entry of the test's .config file, on a database made anew.
    /// </summary>
    [Collection("static settings")]
    public class MembershipTests
    {
        public MembershipTests()
        {
            HostedDomain.Run(() =>
            {
                // Removing the old file first means initSQL builds its tables on an empty database
                // instead of finding users left by an earlier test.
                File.Delete(Path.Combine(Directory.GetCurrentDirectory(), "membership-test.s3db"));
                Assert.True(new M9SQLiteInterface(Directory.GetCurrentDirectory(), "membership-test.s3db").initSQL(new M9StatusAndDiagnostics()));
            });
        }

        private static MembershipCreateStatus Create(string name, string code, string password = "secret1")
        {
            MembershipCreateStatus status;
            // The provider takes the new user's code from this static value, so it must be set
            // before CreateUser.
            SQLiteMembershipProvider.MelvanorCode = code;
            Membership.CreateUser(name, password, "na", "Q", "A", true, out status);
            return status;
        }

        [Fact]
        public void UserIsCreatedLogsInAndIsListedWithItsCode()
        {
            HostedDomain.Run(() =>
            {
                Assert.Equal(MembershipCreateStatus.Success, Create("operator", "code1"));

                Assert.True(Membership.ValidateUser("operator", "secret1"));
                // The password check is case-sensitive: "Secret1" differs from "secret1" only in
                // its first letter and is refused.
                Assert.False(Membership.ValidateUser("operator", "Secret1"));
                Assert.False(Membership.ValidateUser("nobody", "secret1"));
                MelvanorMembershipUser user = Membership.GetAllUsers().Cast<MelvanorMembershipUser>().Single();
                Assert.Equal("code1", user.MelvanorCode);
                Assert.Equal("operator", user.UserName);

                // This relative path resolves against the current directory used in the
                // constructor, so it opens the same file; only the first row's Password is read,
                // and with one user that row is this user's.
                string stored = new System.Data.SQLite.SQLiteConnection("Data Source=membership-test.s3db").Query("SELECT Password FROM Users");
                Assert.DoesNotContain("secret1", stored);
            });
        }

        [Fact]
        public void DuplicateNameOrCodeAndShortPasswordAreRefused()
        {
            HostedDomain.Run(() =>
            {
                Assert.Equal(MembershipCreateStatus.Success, Create("operator", "code1"));
                // Names clash regardless of case, and so do codes ("CODE1" against "code1"), which
                // are reported as DuplicateProviderUserKey.
                Assert.Equal(MembershipCreateStatus.DuplicateUserName, Create("OPERATOR", "code2"));
                Assert.Equal(MembershipCreateStatus.DuplicateProviderUserKey, Create("second", "CODE1"));
                // A five-character password is refused, while the seven-character default is
                // accepted.
                Assert.Equal(MembershipCreateStatus.InvalidPassword, Create("third", "code3", "short"));
                Assert.Single(Membership.GetAllUsers().Cast<MembershipUser>());
            });
        }

        [Fact]
        public void WrongPasswordsLockTheUserOutUntilUnlocked()
        {
            HostedDomain.Run(() =>
            {
                Create("operator", "code1");
                Assert.False(Membership.ValidateUser("operator", "wrong1"));
                Assert.False(Membership.ValidateUser("operator", "wrong2"));
                Assert.False(Membership.GetUser("operator").IsLockedOut);
                // Two wrong passwords leave the user unlocked; this third one locks it, after
                // which even the correct password fails.
                Assert.False(Membership.ValidateUser("operator", "wrong3"));

                MembershipUser user = Membership.GetUser("operator");
                Assert.True(user.IsLockedOut);
                Assert.False(Membership.ValidateUser("operator", "secret1"));
                // A locked-out user's password is not reset: the old one logs in after the unlock.
                Assert.Throws<MembershipPasswordException>(() => user.ResetPassword());

                Assert.True(user.UnlockUser());
                Assert.False(user.IsLockedOut);
                Assert.True(Membership.ValidateUser("operator", "secret1"));
            });
        }

        [Fact]
        public void PasswordIsChangedAndReset()
        {
            HostedDomain.Run(() =>
            {
                Create("operator", "code1");
                MembershipUser user = Membership.GetUser("operator", true);

                // A wrong old password and a too-short new one ("new") both leave the password
                // unchanged, so the third call still succeeds with "secret1".
                Assert.False(user.ChangePassword("wrong1", "newsecret"));
                Assert.False(user.ChangePassword("secret1", "new"));
                Assert.True(user.ChangePassword("secret1", "newsecret"));
                Assert.True(Membership.ValidateUser("operator", "newsecret"));

                // ResetPassword returns the generated password, which then serves as the old
                // password for ChangePassword.
                Assert.True(user.ChangePassword(user.ResetPassword(), "fromadmin"));
                Assert.False(Membership.ValidateUser("operator", "newsecret"));
                Assert.True(Membership.ValidateUser("operator", "fromadmin"));
            });
        }

        [Fact]
        public void CodeIsUpdatedAndUserDeleted()
        {
            HostedDomain.Run(() =>
            {
                Create("operator", "code1");
                var user = (MelvanorMembershipUser)Membership.GetUser("operator");
                // Only the object changes here; UpdateUser stores it, as the fresh GetUser below
                // shows.
                user.MelvanorCode = "code9";
                Membership.UpdateUser(user);

                Assert.Equal("code9", ((MelvanorMembershipUser)Membership.GetUser("operator")).MelvanorCode);
                Assert.True(Membership.DeleteUser("operator"));
                Assert.Null(Membership.GetUser("operator"));
                Assert.False(Membership.ValidateUser("operator", "secret1"));
            });
        }
    }

    public static class SQLiteQuery
    {
        public static string Query(this System.Data.SQLite.SQLiteConnection conn, string sql)
        {
            // The using disposes the connection it was handed, so each call needs a new connection
            // object.
            using (conn)
            {
                conn.Open();
                // ExecuteScalar returns the first column of the first row, and string.Join turns
                // that single value into its text.
                return string.Join(",", new System.Data.SQLite.SQLiteCommand(sql, conn).ExecuteScalar());
            }
        }
    }
}

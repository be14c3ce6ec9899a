/*
 * Implements ASP.NET membership on a SQLite Users table. Every operation opens its own connection
 * through Open and builds a parameterized command through Command, which binds @app so each query
 * is limited to one application name. Initialize has to run first to supply the connection string
 * and the password policy. Passwords go through HashPassword when stored and through
 * VerifyPassword inside CheckPassword, which also keeps the failed-attempt count and lock-out
 * state behind ValidateUser and ChangePassword. ReadUsers turns rows into MelvanorMembershipUser
 * objects for GetUser and GetAllUsers. The members in the unused region throw
 * NotSupportedException.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.Data.SQLite;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Security;

namespace Melvanor.Common.SQLite
{
    /// <summary>
    /// ASP.NET membership over the Users table of the Melvanor SQLite store, shared by the settings
    /// manager and the web app. Every user carries a Melvanor code. Passwords are kept as a salted
    /// PBKDF2 hash, so the same row verifies in any program whose provider entry names the same
    /// database and applicationName.
    /// </summary>
    public class SQLiteMembershipProvider : MembershipProvider
    {
        /// <summary>
        /// The salt is 16 random bytes, made anew for each hash, and stored as 24 base64
        /// characters.
        /// </summary>
        private const int SALT_BYTES = 16;
        /// <summary>
        /// 32 derived bytes become 44 base64 characters, so a stored password is 69 characters:
        /// salt, colon, hash.
        /// </summary>
        private const int HASH_BYTES = 32;
        /// <summary>
        /// Hashing and checking both use this count, and it is not stored with the hash, so
        /// changing it makes every existing password fail VerifyPassword.
        /// </summary>
        private const int HASH_ITERATIONS = 10000;
        /// <summary>
        /// The shortest password ResetPassword generates; a longer MinRequiredPasswordLength
        /// overrides it.
        /// </summary>
        private const int NEW_PASSWORD_LENGTH = 8;

        private string m_connectionString;
        private string m_applicationName;
        private bool m_enablePasswordReset;
        private int m_maxInvalidPasswordAttempts;
        private int m_passwordAttemptWindow;
        private int m_minRequiredPasswordLength;
        private int m_minRequiredNonAlphanumericCharacters;

        /// <summary>
        /// The code of the next user CreateUser makes, which CreateUser has no argument for.
        /// </summary>
        public static string MelvanorCode { get; set; }

        public override void Initialize(string name, NameValueCollection config)
        {
            // An empty name falls back to the class name, because the base method rejects an empty
            // name.
            base.Initialize(string.IsNullOrEmpty(name) ? "SQLiteMembershipProvider" : name, config);

            // With no connectionStringName attribute, the lookup uses "", finds no entry and
            // returns null, which leads to the exception below.
            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings[config["connectionStringName"] ?? ""];
            if (connectionString == null || connectionString.ConnectionString.Trim() == "")
            {
                throw new ProviderException("Connection string cannot be blank.");
            }
            m_connectionString = connectionString.ConnectionString;
            m_applicationName = config["applicationName"] ?? "Melvanor";
            // An absent attribute takes the default shown. Text that will not convert, such as
            // "yes", makes Convert throw and fails initialization.
            m_enablePasswordReset = Convert.ToBoolean(config["enablePasswordReset"] ?? "true");
            m_maxInvalidPasswordAttempts = Convert.ToInt32(config["maxInvalidPasswordAttempts"] ?? "5");
            m_passwordAttemptWindow = Convert.ToInt32(config["passwordAttemptWindow"] ?? "10");
            m_minRequiredPasswordLength = Convert.ToInt32(config["minRequiredPasswordLength"] ?? "6");
            m_minRequiredNonAlphanumericCharacters = Convert.ToInt32(config["minRequiredNonAlphanumericCharacters"] ?? "0");
        }

        #region Settings

        /// <summary>
        /// Command reads the field on every call, so setting this moves all later queries to
        /// another application's rows.
        /// </summary>
        public override string ApplicationName
        {
            get { return m_applicationName; }
            set { m_applicationName = value; }
        }

        public override bool EnablePasswordReset { get { return m_enablePasswordReset; } }
        public override bool EnablePasswordRetrieval { get { return false; } }
        public override bool RequiresQuestionAndAnswer { get { return false; } }
        public override bool RequiresUniqueEmail { get { return false; } }
        public override int MaxInvalidPasswordAttempts { get { return m_maxInvalidPasswordAttempts; } }
        public override int PasswordAttemptWindow { get { return m_passwordAttemptWindow; } }
        public override MembershipPasswordFormat PasswordFormat { get { return MembershipPasswordFormat.Hashed; } }
        public override int MinRequiredPasswordLength { get { return m_minRequiredPasswordLength; } }
        public override int MinRequiredNonAlphanumericCharacters { get { return m_minRequiredNonAlphanumericCharacters; } }
        /// <summary>
        /// An empty pattern means no pattern check; PasswordIsValid does not read this property.
        /// </summary>
        public override string PasswordStrengthRegularExpression { get { return ""; } }

        #endregion

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion,
            string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            // The policy is checked before any database access.
            if (!PasswordIsValid(username, password, true))
            {
                status = MembershipCreateStatus.InvalidPassword;
                return null;
            }
            // Names only have to be unique within one application.
            if (GetUser(username, false) != null)
            {
                status = MembershipCreateStatus.DuplicateUserName;
                return null;
            }
            // Codes only have to be unique within one application. A null MelvanorCode binds as
            // NULL, and "=NULL" matches no row in SQL, so a null code never counts as a duplicate.
            if (ExecuteScalar("SELECT count(*) FROM Users WHERE MelvanorCode=@code AND ApplicationName=@app", "@code", MelvanorCode) > 0)
            {
                status = MembershipCreateStatus.DuplicateProviderUserKey;
                return null;
            }

            // One timestamp fills every date column, so a new user's login, activity, password and
            // lock-out dates all match its creation date.
            DateTime now = DateTime.Now;
            // PKID is the string form of providerUserKey, or of a new Guid when none is given. The
            // password answer and comment are stored as empty text, and the counts start at zero.
            Execute("INSERT INTO Users (PKID, Username, MelvanorCode, ApplicationName, Email, Password, PasswordQuestion, PasswordAnswer, Comment, " +
                    "IsApproved, LastActivityDate, LastLoginDate, LastPasswordChangedDate, CreationDate, IsOnLine, IsLockedOut, LastLockedOutDate, " +
                    "FailedPasswordAttemptCount, FailedPasswordAttemptWindowStart, FailedPasswordAnswerAttemptCount, FailedPasswordAnswerAttemptWindowStart) " +
                    "VALUES (@id, @name, @code, @app, @email, @password, @question, '', '', @approved, @now, @now, @now, @now, 0, 0, @now, 0, @now, 0, @now)",
                    "@id", (providerUserKey ?? Guid.NewGuid()).ToString(), "@name", username, "@code", MelvanorCode, "@email", email,
                    "@password", HashPassword(password), "@question", passwordQuestion, "@approved", isApproved, "@now", now);
            status = MembershipCreateStatus.Success;
            // The row is read back, so the caller gets what the database holds.
            return GetUser(username, false);
        }

        /// <summary>
        /// A wrong password counts toward lock-out; a locked-out or unapproved user never passes.
        /// </summary>
        public override bool ValidateUser(string username, string password)
        {
            if (!CheckPassword(username, password))
            {
                return false;
            }
            // Only a successful check records the login time.
            Execute("UPDATE Users SET LastLoginDate=@now WHERE Username=@name AND ApplicationName=@app", "@now", DateTime.Now, "@name", username);
            return true;
        }

        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            // The old password is checked first. A wrong one counts toward lock-out, and the new
            // password is not looked at. A right one clears the count before the new password is
            // validated.
            if (!CheckPassword(username, oldPassword) || !PasswordIsValid(username, newPassword, false))
            {
                return false;
            }
            return Execute("UPDATE Users SET Password=@password, LastPasswordChangedDate=@now WHERE Username=@name AND ApplicationName=@app",
                           "@password", HashPassword(newPassword), "@now", DateTime.Now, "@name", username) > 0;
        }

        /// <summary>
        /// Gives the user a new generated password and returns it.
        /// </summary>
        public override string ResetPassword(string username, string answer)
        {
            if (!EnablePasswordReset)
            {
                throw new NotSupportedException("Password reset is not enabled.");
            }
            // An unknown user gets past this check; the update count below catches it.
            MembershipUser user = GetUser(username, false);
            if (user != null && user.IsLockedOut)
            {
                throw new MembershipPasswordException("The user is locked out: " + username);
            }
            // With a minimum of 6 the length is 8; with a minimum of 12 it is 12. The answer
            // argument is not used.
            string newPassword = Membership.GeneratePassword(Math.Max(NEW_PASSWORD_LENGTH, MinRequiredPasswordLength), MinRequiredNonAlphanumericCharacters);
            // No row updated means no such user in this application.
            if (Execute("UPDATE Users SET Password=@password, LastPasswordChangedDate=@now WHERE Username=@name AND ApplicationName=@app",
                        "@password", HashPassword(newPassword), "@now", DateTime.Now, "@name", username) == 0)
            {
                throw new ProviderException("User not found: " + username);
            }
            return newPassword;
        }

        public override bool UnlockUser(string userName)
        {
            // Clears both the lock and the failure count, and records the unlock time in
            // LastLockedOutDate.
            return Execute("UPDATE Users SET IsLockedOut=0, FailedPasswordAttemptCount=0, LastLockedOutDate=@now WHERE Username=@name AND ApplicationName=@app",
                           "@now", DateTime.Now, "@name", userName) > 0;
        }

        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            // At most one row is expected, since CreateUser refuses duplicate names within an
            // application.
            MelvanorMembershipUser user = ReadUsers("WHERE Username=@name AND ApplicationName=@app", "@name", username).FirstOrDefault();
            // The returned object was read before this update, so it still shows the previous
            // LastActivityDate.
            if (user != null && userIsOnline)
            {
                Execute("UPDATE Users SET LastActivityDate=@now WHERE Username=@name AND ApplicationName=@app", "@now", DateTime.Now, "@name", username);
            }
            return user;
        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            // Every user of the application is read, and paging happens in memory.
            var users = ReadUsers("WHERE ApplicationName=@app ORDER BY Username");
            // The full count, not the size of the page.
            totalRecords = users.Length;
            var collection = new MembershipUserCollection();
            // pageIndex counts from zero: page 2 of size 10 gives users 21 to 30 in name order.
            foreach (MelvanorMembershipUser user in users.Skip(pageIndex * pageSize).Take(pageSize))
            {
                collection.Add(user);
            }
            return collection;
        }

        /// <summary>
        /// Saves the e-mail, comment, approval and, for a MelvanorMembershipUser, its code.
        /// </summary>
        public override void UpdateUser(MembershipUser user)
        {
            var melvanorUser = user as MelvanorMembershipUser;
            // For a plain MembershipUser, the stored code is read back and written again
            // unchanged.
            string code = melvanorUser != null ? melvanorUser.MelvanorCode : ((MelvanorMembershipUser)GetUser(user.UserName, false)).MelvanorCode;
            // Lock-out, password and date columns are left alone.
            Execute("UPDATE Users SET Email=@email, Comment=@comment, IsApproved=@approved, MelvanorCode=@code WHERE Username=@name AND ApplicationName=@app",
                    "@email", user.Email, "@comment", user.Comment, "@approved", user.IsApproved, "@code", code, "@name", user.UserName);
        }

        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            // deleteAllRelatedData is not used; only the Users row is removed.
            return Execute("DELETE FROM Users WHERE Username=@name AND ApplicationName=@app", "@name", username) > 0;
        }

        #region Not used by Melvanor programs

        public override string GetPassword(string username, string answer) { throw new NotSupportedException(); }
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) { throw new NotSupportedException(); }
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline) { throw new NotSupportedException(); }
        public override string GetUserNameByEmail(string email) { throw new NotSupportedException(); }
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override int GetNumberOfUsersOnline() { throw new NotSupportedException(); }

        #endregion

        #region Helpers

        private bool PasswordIsValid(string username, string password, bool isNewUser)
        {
            // Example with a minimum length of 6 and one non-alphanumeric character required:
            // "abc123" fails, and "abc12!" passes these checks.
            if (string.IsNullOrEmpty(password) || password.Length < MinRequiredPasswordLength ||
                password.Count(c => !char.IsLetterOrDigit(c)) < MinRequiredNonAlphanumericCharacters)
            {
                return false;
            }
            var args = new ValidatePasswordEventArgs(username, password, isNewUser);
            // ValidatingPassword handlers get the last word and can veto by setting Cancel.
            OnValidatingPassword(args);
            return !args.Cancel;
        }

        /// <summary>
        /// A wrong password within the attempt window adds to the count, which locks the user out
        /// once it reaches MaxInvalidPasswordAttempts; a wrong one after the window starts the
        /// count again. A right password clears the count.
        /// </summary>
        private bool CheckPassword(string username, string password)
        {
            string stored = null;
            bool usable = false;
            int failures = 0;
            DateTime windowStart = DateTime.MinValue;
            using (SQLiteConnection conn = Open())
            using (SQLiteCommand cmd = Command(conn, "SELECT Password, IsApproved, IsLockedOut, FailedPasswordAttemptCount, FailedPasswordAttemptWindowStart " +
                                                     "FROM Users WHERE Username=@name AND ApplicationName=@app", "@name", username))
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                // An unknown user fails without any counting.
                if (!reader.Read())
                {
                    return false;
                }
                stored = reader.GetString(0);
                // Usable only when approved and not locked out.
                usable = reader.GetBoolean(1) && !reader.GetBoolean(2);
                failures = reader.GetInt32(3);
                windowStart = reader.GetDateTime(4);
            }
            // Locked-out or unapproved users fail before the password is hashed, so their count
            // stops growing.
            if (!usable)
            {
                return false;
            }

            DateTime now = DateTime.Now;
            // A null password is checked as an empty one.
            if (VerifyPassword(password ?? "", stored))
            {
                // Success resets the count but leaves the window start as it was.
                Execute("UPDATE Users SET FailedPasswordAttemptCount=0 WHERE Username=@name AND ApplicationName=@app", "@name", username);
                return true;
            }
            // With a 10-minute window and 5 attempts: start 9:00 and 4 failures, a wrong password
            // at 9:05 makes 5 and locks the user. A wrong one at 9:15 instead starts again at 1,
            // with the window starting at 9:15.
            if (now > windowStart.AddMinutes(PasswordAttemptWindow))
            {
                failures = 0;
                windowStart = now;
            }
            failures++;
            // When @locked is true, IsLockedOut and LastLockedOutDate are set; otherwise the
            // earlier lock-out date is kept.
            Execute("UPDATE Users SET FailedPasswordAttemptCount=@failures, FailedPasswordAttemptWindowStart=@start, IsLockedOut=@locked, " +
                    "LastLockedOutDate=CASE WHEN @locked THEN @now ELSE LastLockedOutDate END WHERE Username=@name AND ApplicationName=@app",
                    "@failures", failures, "@start", windowStart, "@locked", failures >= MaxInvalidPasswordAttempts, "@now", now, "@name", username);
            return false;
        }

        private static string HashPassword(string password)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, SALT_BYTES, HASH_ITERATIONS))
            {
                // Stored as "salt:hash" in base64; Rfc2898DeriveBytes makes the random salt.
                return Convert.ToBase64String(pbkdf2.Salt) + ":" + Convert.ToBase64String(pbkdf2.GetBytes(HASH_BYTES));
            }
        }

        private static bool VerifyPassword(string password, string stored)
        {
            // Base64 never contains ':', so a stored value splits into exactly salt and hash; any
            // other shape fails.
            string[] parts = stored.Split(':');
            if (parts.Length != 2)
            {
                return false;
            }
            // The stored salt and the same iteration count reproduce the hash when the password is
            // the same.
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, Convert.FromBase64String(parts[0]), HASH_ITERATIONS))
            {
                return Convert.ToBase64String(pbkdf2.GetBytes(HASH_BYTES)) == parts[1];
            }
        }

        /// <summary>
        /// The where text is added after the column list; its values travel as name, value pairs to
        /// Command.
        /// </summary>
        private MelvanorMembershipUser[] ReadUsers(string where, params object[] parameters)
        {
            using (SQLiteConnection conn = Open())
            using (SQLiteCommand cmd = Command(conn, "SELECT PKID, Username, Email, PasswordQuestion, Comment, IsApproved, IsLockedOut, CreationDate, " +
                                                     "LastLoginDate, LastActivityDate, LastPasswordChangedDate, LastLockedOutDate, MelvanorCode FROM Users " + where, parameters))
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                var users = new System.Collections.Generic.List<MelvanorMembershipUser>();
                while (reader.Read())
                {
                    // Name, the provider's name, goes first. Columns that may be NULL go through
                    // Text.
                    users.Add(new MelvanorMembershipUser(Name, reader.GetString(1), reader.GetString(0), Text(reader, 2), Text(reader, 3), Text(reader, 4),
                        reader.GetBoolean(5), reader.GetBoolean(6), reader.GetDateTime(7), reader.GetDateTime(8), reader.GetDateTime(9),
                        reader.GetDateTime(10), reader.GetDateTime(11), Text(reader, 12)));
                }
                return users.ToArray();
            }
        }

        private static string Text(SQLiteDataReader reader, int i)
        {
            // NULL becomes null rather than an exception from GetString.
            return reader.IsDBNull(i) ? null : reader.GetString(i);
        }

        private SQLiteConnection Open()
        {
            // Every call opens a new connection; the caller's using block closes it.
            var conn = new SQLiteConnection(m_connectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Parameters come as name, value pairs; @app is always the application name.
        /// </summary>
        private SQLiteCommand Command(SQLiteConnection conn, string sql, params object[] parameters)
        {
            var cmd = new SQLiteCommand(sql, conn);
            // @app is bound on every command, so any SQL text can use it without passing it.
            cmd.Parameters.AddWithValue("@app", m_applicationName);
            // The values must come as name, value pairs, such as "@name", name, "@now", time.
            for (int i = 0; i < parameters.Length; i += 2)
            {
                // A null value binds as DBNull, so it is stored as SQL NULL.
                cmd.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
            }
            return cmd;
        }

        private int Execute(string sql, params object[] parameters)
        {
            using (SQLiteConnection conn = Open())
            using (SQLiteCommand cmd = Command(conn, sql, parameters))
            {
                // The number of rows affected; callers test it against zero to tell whether the
                // user existed.
                return cmd.ExecuteNonQuery();
            }
        }

        private long ExecuteScalar(string sql, params object[] parameters)
        {
            using (SQLiteConnection conn = Open())
            using (SQLiteCommand cmd = Command(conn, sql, parameters))
            {
                // count(*) comes back as an integer, widened here to long.
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        #endregion
    }
}

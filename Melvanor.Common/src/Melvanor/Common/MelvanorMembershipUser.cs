/*
 * Extends the ASP.NET membership user with one extra string, MelvanorCode, held in a backing
 * field. The constructor hands every standard membership value to the MembershipUser base
 * constructor in the same order and then stores the code.
 */
using System.Web.Security;

namespace Melvanor.Common
{
    /// <summary>
    /// Membership user that also carries MelvanorCode. The base MembershipUser fields are passed
    /// straight through unchanged.
    /// </summary>
    public class MelvanorMembershipUser : MembershipUser
    {
        private string _MelvanorCode;
        public string MelvanorCode
        {
            get { return _MelvanorCode; }
            set { _MelvanorCode = value; } 
        }

        public MelvanorMembershipUser(string providername,
            string username,
            object providerUserKey,
            string email,
            string passwordQuestion,
            string comment,
            bool isApproved,
            bool isLockedOut,
            System.DateTime creationDate,
            System.DateTime lastLoginDate,
            System.DateTime lastActivityDate,
            System.DateTime lastPasswordChangedDate,
            System.DateTime lastLockedOutDate,
            string melvanorCode)
            : base(providername, username, providerUserKey, email, passwordQuestion, comment, isApproved, isLockedOut, creationDate, lastLoginDate, lastActivityDate, lastPasswordChangedDate, lastLockedOutDate)
        {
            // Runs after the base constructor, so the base fields are set before the extra code is
            // stored; the setter assigns the value unchecked, so null is kept as is.
            MelvanorCode = melvanorCode;        
        }
    }
}

/*
 * Holds user rows, each with a name, a code and a locked flag, in an ObservableCollection, which
 * raises change notifications when items are added or removed, and tracks one selected user
 * alongside them.
 */
using System.Collections.ObjectModel;

namespace Melvanor.Server.Settings.Manager
{
    public class User
    {
        private string userName;
        private string userMelvanorCode;
        private bool userLocked;

        public string UserName { get { return userName; } set { userName = value; } }
        public string UserMelvanorCode { get { return userMelvanorCode; } set { userMelvanorCode = value; } }
        public bool UserLocked { get { return userLocked; } set { userLocked = value; } }
    }
    public class UserListData : ObservableCollection<User>
    {
        private User selectedUser;

        public UserListData()
        {
        }

        /// <summary>
        /// Not checked against the collection, so setting it neither adds the user nor raises a
        /// change notification.
        /// </summary>
        public User SelectedUser
        {
            get { return selectedUser; }
            set { selectedUser = value; }
        }
    }
}

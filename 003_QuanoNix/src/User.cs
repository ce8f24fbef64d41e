using System.ComponentModel;

namespace QuanoNix
{
    /// <summary>
    /// stores information about the current user
    /// e.g. admin or technician
    /// </summary>
    public class User : INotifyPropertyChanged
    {
        /// <summary>
        /// initial value for the admin password
        /// </summary>
        private string adminPassword = "<ADMIN_PASSWORD>";
        /// <summary>
        /// initial value for the DRALEVO admin password
        /// </summary>
        private string dralevoAdminPassword = "<SERVICE_ADMIN_PASSWORD>";

        /// <summary>
        /// Each set recomputes all three flags from the level, so lowering the level also clears
        /// the higher flags.
        /// </summary>
        public User() { }
        
        /// <summary>
        /// current user level of the software
        /// setter will update AdminLoggedIn, DralevoAdminLoggedIn and DralevoAdminLoggedInCCMS
        /// </summary>
        public UserLevel CurrentUserLevel
        {
            get { return _currentUserLevel; }
            set 
            {
                _currentUserLevel = value;
                // Listeners of CurrentUserLevel are notified before the three flags below are
                // recomputed, so they still read the previous flag values.
                OnPropertyChanged("CurrentUserLevel");
                // The flags rely on UserLevel comparing in rank order, with User lowest and
                // DRALEVOAdminCCMS highest.
                AdminLoggedIn = _currentUserLevel >= UserLevel.Admin;
                DralevoAdminLoggedIn = _currentUserLevel >= UserLevel.DRALEVOAdmin;
                DralevoAdminLoggedInCCMS = _currentUserLevel >= UserLevel.DRALEVOAdminCCMS;
            }
        }
        private UserLevel _currentUserLevel;

        /// <summary>
        /// indicates if a user has admin rights
        /// </summary>
        public bool AdminLoggedIn 
        {
            get { return _adminLoggedIn; }
            set
            {
                _adminLoggedIn = value;
                OnPropertyChanged("AdminLoggedIn");
            }
        }
        private bool _adminLoggedIn;

        /// <summary>
        /// indicates if a user has dralevo admin rights
        /// </summary>
        public bool DralevoAdminLoggedIn 
        {
            get { return _dralevoAdminLoggedIn; }
            set
            {
                _dralevoAdminLoggedIn = value;
                OnPropertyChanged("DralevoAdminLoggedIn");
            }
        }
        private bool _dralevoAdminLoggedIn;

        /// <summary>
        /// indicates if a user has dralevo admin CCMS rights
        /// </summary>
        public bool DralevoAdminLoggedInCCMS
        {
            get { return _dralevoAdminLoggedInCCMS; }
            set
            {
                _dralevoAdminLoggedInCCMS = value;
                OnPropertyChanged("DralevoAdminLoggedInCCMS");
            }
        }
        private bool _dralevoAdminLoggedInCCMS;

        /// <summary>
        /// login with password
        /// </summary>
        public bool Login(UserLevel level, string password)
        {
            bool b = false;

            // User and any level not listed succeed without a password. Both DRALEVO levels accept
            // the same password. A null password throws for the Admin and DRALEVO levels because
            // Equals is called on it.
            switch (level)
            {
                case UserLevel.Admin:
                    b = password.Equals(adminPassword);
                    break;
                case UserLevel.DRALEVOAdmin:
                case UserLevel.DRALEVOAdminCCMS:
                    b = password.Equals(dralevoAdminPassword);
                    break;
                case UserLevel.User:
                default:
                    b = true;
                    break;
            }

            // On a failed check the current level is kept and no logout happens.
            if (b) CurrentUserLevel = level;

            return b;
        }

        /// <summary>
        /// logoff 
        /// </summary>
        public void Logout()
        {
            // Dropping to User clears AdminLoggedIn and both DRALEVO flags through the setter.
            CurrentUserLevel = UserLevel.User;
        }

        /// <summary>
        /// standard implementation of INotifyPropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// standard implementation of INotifyPropertyChanged
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) 
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

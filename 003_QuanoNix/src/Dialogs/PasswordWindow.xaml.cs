/*
 * Prompts for an administrator password at a chosen user level and checks it through the supplied
 * User's Login call. The constructor fills the user-type combo box in a fixed order, and Ok_Click
 * maps that order back to levels by index, so adding or reordering items means changing both. The
 * dialog closes with true only after a successful login. Cancelling clears Password and closes
 * with false.
 */
using System.Windows;
using CommonWPF.Localization;
using Device;

namespace QuanoNix.Dialogs
{
    /// <summary>
    /// Interaction logic for PasswordWindow.xaml
    /// </summary>
    public partial class PasswordWindow : Window
    {
        private User _user;
        private LocText _locText;

        public string Password { get; set; }

        public LocText LocText { get { return _locText; } }

        /// <summary>
        /// C'tor
        /// 
        /// </summary>
        public PasswordWindow(User user, LocText locText, bool dralevoMode)
        {
            InitializeComponent();
            // Binding to the window itself lets the XAML reach the LocText property for localized
            // strings.
            this.DataContext = this;

            _user = user;

            _locText = locText;

            cbUserType.Items.Clear();
            cbUserType.Items.Add(_locText["Administrator"]);
            // Without this mode only the first item exists, so index 0 is the only level that can
            // be selected.
            if (dralevoMode)
            {
                cbUserType.Items.Add(_locText["DRALEVOAdministrator"]);
                cbUserType.Items.Add(_locText["DRALEVOAdministratorCCMS"]);
            }
            // Index 0 makes the plain administrator level the default selection.
            cbUserType.SelectedIndex = 0;
        }


        /// <summary>
        /// Call back for 'Cancel' button
        /// 
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Password = null;
            this.DialogResult = false;
        }

        /// <summary>
        /// Event handler for 'Ok' button
        /// 
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            UserLevel uType;
            switch (cbUserType.SelectedIndex)
            {
                case 0:
                    uType = UserLevel.Admin;
                    break;
                case 1:
                    uType = UserLevel.DRALEVOAdmin;
                    break;
                case 2:
                    uType = UserLevel.DRALEVOAdminCCMS;
                    break;
                // Any other index, such as -1 when nothing is selected, falls back to the second
                // level rather than the first.
                default:
                    uType = UserLevel.DRALEVOAdmin;
                    break;
            }

            Password = pwdBox.Password;
            // Password is set even when the login fails. A failed attempt leaves the dialog open
            // so the user can try again.
            bool bLogin = _user.Login(uType, Password);

            if (bLogin == false)
            {
                // Invalid password, disply error message
                SetErrorMessage(true);
            }
            else
            {
                // Close dialog
                this.DialogResult = true;
            }
        }

        /// <summary>
        /// Create and display the error message 'Invalid password'. 
        /// Remove any error message if display is set to false.
        /// 
        /// </summary>
        /// <param name="display"></param>
        private void SetErrorMessage(bool display)
        {
            if (display)
            {
                textBlockError.Text = _locText["PasswordInvalid"];
            }
            else
            {
                textBlockError.Text = "";
            }
        }

        private void CbUserType_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clears the typed password whenever the user level changes, so text typed for one
            // level is not carried over to another.
            pwdBox.Password = "";
            pwdBox.Focus();
        }
    }
}

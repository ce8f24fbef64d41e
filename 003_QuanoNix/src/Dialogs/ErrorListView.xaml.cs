using System.Windows;

namespace QuanoNix.Dialogs
{
    /// <summary>
    /// Error protocol window; MainWindowVM sets an ErrorListVM as its DataContext.
    /// </summary>
    public partial class ErrorListView : Window
    {
        public ErrorListView()
        {
            InitializeComponent();
        }
    }
}

/*
 * Wraps a caller-supplied error list and localization text for binding, and offers a command that
 * writes the list to a CSV file the user picks. The constructor keeps the given collection
 * reference, so changes the caller makes to it show in the bound view. When the command runs, it
 * asks for a file name and then writes one line per item.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommonWPF;
using Device;
using Microsoft.Win32;
using CommonWPF.Localization;

namespace QuanoNix.Dialogs
{
    //-----------------------------------------------------------
    public class ErrorListVM : INotifyPropertyChanged
    {
        #region private members
        //-----------------------------------------------------------
        // commands
        private readonly CommandHelper _saveErrorProtocolCommand;

        // error list
        private ObservableCollection<ErrorMessageItem> _errorItems;

        // local resources
        private LocText _locText;
        #endregion private members

        #region public properties
        //-----------------------------------------------------------
        public System.Windows.Input.ICommand SaveErrorProtocolCommand
        {
            get { return _saveErrorProtocolCommand; }
        }

        //-----------------------------------------------------------
        public ObservableCollection<ErrorMessageItem> ErrorItems
        {
            get { return _errorItems; }
            // Only this setter raises a change notification; the constructor sets the field
            // directly, so no event fires during construction.
            private set { _errorItems = value; OnPropertyChanged("ErrorItems"); }
        }

        //-----------------------------------------------------------
        public LocText LocText
        {
            get { return _locText; }
        }
        #endregion public properties
        #region command callbacks
        //-----------------------------------------------------------
        private void HandleSaveErrorProtocol(object parameter)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "CSV (*.csv)|*.csv";

            // ShowDialog returns a nullable bool, and only true continues, so cancelling or
            // closing the dialog writes nothing.
            if (saveFileDialog.ShowDialog() == true)
            {
                // The file is created or overwritten, and the using block flushes and closes it
                // even if writing throws.
                using (StreamWriter stream = new StreamWriter(saveFileDialog.FileName))
                {
                    // Items are written from the last index down to 0, so the file is in reverse
                    // collection order: with 3 items, the lines come from indices 2, 1, 0. An
                    // empty list gives an empty file.
                    for (int i = ErrorItems.Count - 1; i >= 0; i--)
                    {
                        // Fields are joined by a semicolon and written without quoting or
                        // escaping.
                        stream.WriteLine(string.Format("{0};{1}", ErrorItems[i].Hours, ErrorItems[i].MessageCsv));
                    }
                }
            }
        }
        #endregion command callbacks
        #region ErrorListVM Initialization and INotifyPropertyChanged Implementation
        //-----------------------------------------------------------
        public ErrorListVM(ObservableCollection<ErrorMessageItem> errorItems, LocText locText)
        {
            _errorItems = errorItems;
            _locText = locText;
            _saveErrorProtocolCommand = new CommandHelper(HandleSaveErrorProtocol);
        }

        //-----------------------------------------------------------
        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;

        //-----------------------------------------------------------
        private void OnPropertyChanged(string propertyName)
        {
            // With no subscribers, the event is null and nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion INotifyPropertyChanged Implementation
        #endregion ErrorListVM Initialization and INotifyPropertyChanged Implementation
    }
}

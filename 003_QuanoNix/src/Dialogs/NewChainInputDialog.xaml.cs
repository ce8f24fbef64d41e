/*
 * A WPF dialog that collects either a set of chain parameters or a single 16-bit USB command
 * parameter, depending on the mode passed to the constructor. The constructor copies the caller's
 * values into fields and properties and fills the text boxes, and DataContext points at the dialog
 * itself so XAML bindings read its properties. Ok_Click parses and checks every box, paints
 * failing boxes red and copies accepted values into the public properties. It sets DialogResult to
 * true only when every check passes, so the caller should read the properties only after
 * ShowDialog returns true.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace QuanoNix.Dialogs
{
    public partial class NewChainInputDialog
    {
        /// <summary>
        /// ScaleLimit shows the full parameter form; Uint16 reuses tb_ScaleLimit as the input for
        /// one ushort value.
        /// </summary>
        public enum InputMode {ScaleLimit, Uint16}
        public CommonWPF.Localization.LocText LocText
        {
            get { return _locText; }
        }

        public uint TargetRuntime { get; set; }

        public double ServiceRuntimeWear { get; set; }

        public double ScaleLimit { get; set; }

        public ushort LogTimeElongation { get; set; }

        public string CcmName { get; set; }

        public ushort SLEHystereseThreshold { get; set; }

        public ushort SLEHystereseMaxCount { get; set; }

        public ushort Uint16Data { get; set; }

        private CommonWPF.Localization.LocText _locText;
        private double _scaleLimit;
        private InputMode _mode;
        private ushort _LogTimeElongation;
        private ushort _SLEHystereseThreshold;
        private ushort _SLEHystereseMaxCount;

        /// <summary>
        /// Upper bound in characters for the CCM name, checked on every edit and again on OK.
        /// </summary>
        private const int CcmNameMaxLen = 16;

        public NewChainInputDialog(Window owner, uint targetRuntime,  double serviceRuntimeWear, double scaleLimit, ushort logTimeElongation,
                                   CommonWPF.Localization.LocText locText, InputMode mode, string ccmName, ushort sleHystereseThreshold, ushort sleHystereseMaxCount)
        {
            InitializeComponent();
            Owner = owner;

            // Set before the fields are assigned, so bound controls can read the dialog's own
            // properties.
            DataContext = this;
            _locText = locText;

            TargetRuntime = targetRuntime;
            ServiceRuntimeWear = serviceRuntimeWear;
            _scaleLimit = scaleLimit;
            _LogTimeElongation = logTimeElongation;
            CcmName = ccmName;
            _mode = mode;
            _SLEHystereseThreshold = sleHystereseThreshold;
            _SLEHystereseMaxCount = sleHystereseMaxCount;

            // The ScaleLimit and LogTimeElongation properties are not set here; in this mode
            // Ok_Click writes them only once their boxes parse.
            if (_mode == InputMode.ScaleLimit)
            {
                Title = _locText["NewChainParameters"];
                
                // Shows one decimal using the current culture, e.g. 12.345 becomes "12.3".
                this.tb_ScaleLimit.Text = $"{_scaleLimit:0.0}";
                this.tb_Caption.Text = LocText["ScaleLimit"];

                this.tb_LogTimeElongation.Text = $"{_LogTimeElongation}";
                this.tb_TextLogTimeElongation.Text = LocText["LogTimeElongation"];

                this.tb_TextCcmName.Text = LocText["CcmName"];
                this.tb_CcmName.Text = CcmName;

                // The help text only describes USB command parameters, so the button is hidden in
                // this mode.
                this.Button_Help.IsEnabled = false;
                this.Button_Help.Visibility = Visibility.Hidden;

                this.tb_TextSLEHALLHysterese.Text = LocText["SLEHALLHysterese"];
                this.tb_SLEHALLHysterese.Text = $"{_SLEHystereseThreshold}";
                this.tb_TextSLEHALLCount.Text = LocText["SLEHALLCount"];
                this.tb_SLEHALLCount.Text = $"{_SLEHystereseMaxCount}";
            }
            else
            {
                // Cleared so the user must type the command value instead of seeing a scale limit.
                this.tb_ScaleLimit.Text = "";
                Title = _locText["UsbCommandParameter"];
                this.tb_Caption.Text = LocText["ParameterColon"];
                this.Button_Help.Visibility = Visibility.Visible;
                this.Button_Help.IsEnabled = true;
            }
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            // A relative path, so it is resolved against the process's current directory.
            var path = @"Language\USBCMDHelpText.txt";
            var text = File.ReadAllText(path);
            MessageBox.Show(text);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a dialog shown with ShowDialog and makes it return
            // false.
            DialogResult = false;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Every box is checked even after one fails, so all invalid boxes turn red at once.
            var ok = true;
            double d;
            ushort u;

            // CCM name
            if (!string.IsNullOrEmpty(this.tb_CcmName.Text))
            {
                // Any character above 127 (non-ASCII) marks the name invalid, e.g. "Größe".
                for (int i = 0; i < this.tb_CcmName.Text.Length; i++)
                {
                    if (this.tb_CcmName.Text[i] > 127)
                    {
                        ok = false;
                        this.tb_CcmName.Background = new SolidColorBrush(Colors.Red);
                    }
                }

                // The UTF-8 byte count equals the character count only when every character is
                // ASCII. For example, "Motor1" has 6 characters and 6 bytes and passes, while
                // "Größe" has 5 characters and 7 bytes and fails. If the text is empty, this block
                // is skipped and CcmName keeps the constructor's value.
                if (this.tb_CcmName.Text.Length > CcmNameMaxLen ||
                    System.Text.Encoding.UTF8.GetByteCount(this.tb_CcmName.Text) != this.tb_CcmName.Text.Length)
                {
                    ok = false;
                    this.tb_CcmName.Background = new SolidColorBrush(Colors.Red);
                }
                else
                {
                    this.tb_CcmName.Background = new SolidColorBrush(Colors.White);
                    CcmName = this.tb_CcmName.Text;
                }
            }

            // The name check above runs in both modes, so an invalid name also blocks a Uint16
            // entry.
            if (_mode == InputMode.ScaleLimit)
            {
                //double
                if (double.TryParse(tb_ScaleLimit.Text,out d))
                {
                    // Both bounds are inclusive; double.TryParse uses the current culture,
                    // matching the "0.0" format used to fill the box.
                    if(d < Device.DeviceData.ScaleLimitMin || d > Device.DeviceData.ScaleLimitMax)
                    {
                        ok = false;
                        this.tb_ScaleLimit.Background = new SolidColorBrush(Colors.Red);
                    }
                    else
                    {
                        // Assigned only on success, so after a failed OK the property can still
                        // hold an older value.
                        ScaleLimit = d;
                        this.tb_ScaleLimit.Background = new SolidColorBrush(Colors.White);
                    }
                }
                else
                {
                    ok = false;
                    this.tb_ScaleLimit.Background = new SolidColorBrush(Colors.Red);
                }

                //u16
                if (ushort.TryParse(tb_LogTimeElongation.Text, out u))
                {
                    // ushort.TryParse rejects negative numbers, decimals and values above 65535,
                    // e.g. "70000".
                    LogTimeElongation = u;
                    this.tb_LogTimeElongation.Background = new SolidColorBrush(Colors.White);
                }
                else
                {
                    ok = false;
                    this.tb_LogTimeElongation.Background = new SolidColorBrush(Colors.Red);
                }

                //u16
                if (ushort.TryParse(tb_SLEHALLHysterese.Text, out u))
                {
                    SLEHystereseThreshold = u;
                    this.tb_SLEHALLHysterese.Background = new SolidColorBrush(Colors.White);
                }
                else
                {
                    ok = false;
                    this.tb_SLEHALLHysterese.Background = new SolidColorBrush(Colors.Red);
                }

                //u16
                if (ushort.TryParse(tb_SLEHALLCount.Text, out u))
                {
                    SLEHystereseMaxCount = u;
                    this.tb_SLEHALLCount.Background = new SolidColorBrush(Colors.White);
                }
                else
                {
                    ok = false;
                    this.tb_SLEHALLCount.Background = new SolidColorBrush(Colors.Red);
                }
                // tb_ParamInvalid is only ever made visible here, so after one failed attempt it
                // stays shown until the dialog closes.
                if(ok)
                {
                    DialogResult = true;
                }
                else
                {
                    this.tb_ParamInvalid.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // The single value is read from tb_ScaleLimit, the box the constructor cleared for
                // this mode.
                if (ushort.TryParse(tb_ScaleLimit.Text, out u))
                {
                    Uint16Data = u;
                }
                else
                {
                    ok = false;
                    this.tb_ScaleLimit.Background = new SolidColorBrush(Colors.Red);
                }

                if (ok)
                {
                    DialogResult = true;
                }
                else
                {
                    this.tb_ParamInvalid.Visibility = Visibility.Visible;
                }
            }

        }

        /// <summary>
        /// Gives live feedback with the same length and ASCII rule as Ok_Click, but it does not
        /// update CcmName or block OK.
        /// </summary>
        private void Tb_CcmName_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // When the box is emptied, the background is left at whatever colour the last check
            // set.
            if (!string.IsNullOrEmpty(this.tb_CcmName.Text))
            {
                if (this.tb_CcmName.Text.Length > CcmNameMaxLen ||
                    System.Text.Encoding.UTF8.GetByteCount(this.tb_CcmName.Text) != this.tb_CcmName.Text.Length)
                {
                    this.tb_CcmName.Background = new SolidColorBrush(Colors.Red);
                }
                else
                {
                    this.tb_CcmName.Background = new SolidColorBrush(Colors.White);
                }
            }
        }
    }
}

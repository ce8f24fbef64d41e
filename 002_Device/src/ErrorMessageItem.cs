/*
 * Holds one error record (module, bitmask code, operating hours and a wear figure) and turns the
 * code's set bits into a localized message with one line per bit. Each setter raises
 * PropertyChanged so bound views refresh. Setting Message also announces MessageCsv, which is
 * derived from it. The write-only hardwareId is read only by SetMessage, so it must be assigned
 * before SetMessage runs for the CCM key choice to apply.
 */
using System.ComponentModel;
using System.Text;
using CommonWPF.Localization;

namespace Device {
    public class ErrorMessageItem : INotifyPropertyChanged {
        HardwareID _hardwareId;

        public HardwareID hardwareId {
            set { _hardwareId = value; }
        }
        uint _errorModule;
        public uint ErrorModule {
            get { return _errorModule; }
            // The notice is raised on every assignment, even when the new value equals the old
            // one.
            set {
                _errorModule = value;
                OnPropertyChanged("ErrorModule");
            }
        }

        uint _errorCode;
        public uint ErrorCode {
            get { return _errorCode; }
            set {
                _errorCode = value;
                OnPropertyChanged("ErrorCode");
            }
        }

        string _message = string.Empty;
        public string Message {
            get { return _message; }
            set {
                _message = value;
                OnPropertyChanged("Message");
                OnPropertyChanged("MessageCsv");
            }
        }

        /// <summary>
        /// Computed on each read rather than stored, so "A\nB" reads as "A,B".
        /// </summary>
        public string MessageCsv { get { return _message.Replace('\n', ','); } }

        uint _hours;
        public uint Hours {
            get { return _hours; }
            set {
                _hours = value;
                OnPropertyChanged("Hours");
            }
        }

        double _wearCalculated = 1.3;
        public double WearCalculated {
            get { return _wearCalculated; }
            set {
                _wearCalculated = value;
                OnPropertyChanged("WearCalculated");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        private void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public void SetMessage(LocText locText) {
            var builder = new StringBuilder();

            // Checks all 32 bits from bit 0 upward and adds one line per set bit, so ErrorCode 5
            // yields the lines for bits 0 and 2 joined by "\n", and 0 yields an empty message.
            for (var i = 0; i < 32; i++) {
                if ((ErrorCode & (1 << i)) != 0) {
                    if (builder.Length > 0)
                        builder.Append("\n");

                    // On CCM hardware, modules 12 and above look up keys with a separate prefix,
                    // so the same module and bit can map to different text.
                    if (ErrorModule >= 12 && _hardwareId == HardwareID.CCM)
                        builder.Append(locText[string.Format("CCMModule_{0}_Bit_{1}", ErrorModule, i)]);
                    else
                        builder.Append(locText[string.Format("Module_{0}_Bit_{1}", ErrorModule, i)]);
                }
            }
            // Assigning through the property raises notices for both Message and MessageCsv.
            Message = builder.ToString();
        }
    }
}

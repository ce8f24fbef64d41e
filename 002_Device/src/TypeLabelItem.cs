/*
 * Holds the seven text fields of a type label as bindable strings. Each property starts as an
 * empty string and raises PropertyChanged with its own name whenever it is assigned, so a bound
 * view can refresh just that field.
 */
using System;
using System.ComponentModel;

namespace Device {

    public class TypeLabelItem : INotifyPropertyChanged {
        /// <summary>
        /// Starting from String.Empty means reads never return null unless a caller assigns null.
        /// </summary>
        string _model = String.Empty;
        public string Model {
            get { return _model; }
            set {
                _model = value;
                OnPropertyChanged("Model");
            }
        }
        string _cpn = String.Empty;
        public string CPN {
            get { return _cpn; }
            set {
                _cpn = value;
                OnPropertyChanged("CPN");
            }
        }
        string _pn = String.Empty;
        public string PN {
            get { return _pn; }
            set {
                _pn = value;
                OnPropertyChanged("PN");
            }
        }
        string _sn = String.Empty;
        public string SN {
            get { return _sn; }
            set {
                _sn = value;
                OnPropertyChanged("SN");
            }
        }
        string _pd = String.Empty;
        public string PD {
            get { return _pd; }
            set {
                _pd = value;
                OnPropertyChanged("PD");
            }
        }
        string _ver = String.Empty;
        public string VER {
            get { return _ver; }
            set {
                _ver = value;
                OnPropertyChanged("VER");
            }
        }
        string _tric = String.Empty;
        public string TRIC {
            get { return _tric; }
            set {
                _tric = value;
                OnPropertyChanged("TRIC");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The notice is raised on every assignment, even when the value is unchanged. Nothing is
        /// raised when no handler is attached.
        /// </summary>
        private void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

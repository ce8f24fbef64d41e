/*
 * Exposes localized texts from a Localizer, loaded from a "Language" folder under the application
 * base directory, through string indexers that WPF bindings can target. Switching language sets
 * the thread cultures and the Localizer's active language. It then raises property-change
 * notifications, including "Item[]" so every indexer binding re-reads its text, and raises
 * LanguageChangedEvent. Bindings from GetBinding, GetMultiBinding and BindingIndexer all use this
 * object as source with a "[key]" path, so they follow language changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.IO;
using System.Threading;
using System.Globalization;

namespace CommonWPF.Localization
{
    public class LocText : INotifyPropertyChanged
    {
        public event LanguageChangedEventHandler LanguageChangedEvent;

        /// <summary>
        /// Language data is read once, when the object is created, from a directory resolved
        /// against the AppDomain base directory rather than the current working directory.
        /// </summary>
        public LocText()
        {
            Localizer = new Localizer();

            string languageDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Language");
            Localizer.ReadLanguageData(languageDir);
        }

        public LanguageDefinition ActiveLanguage
        {
            get { return Localizer.ActiveLanguageDefinition; }
        }

        public string ActiveLanguageID
        {
            get { return Localizer.ActiveLanguage; }
        }

        public List<LanguageDefinition> SupportedLanguages { get; set; }

        public void ActivateLanguage(string languageID)
        {
            // Activating the language that is already active does nothing, so no notifications
            // fire. languageID must not be null, since Equals is called on it.
            if (!languageID.Equals(Localizer.ActiveLanguageDefinition.ID))
            {
                var culture = new CultureInfo(languageID);
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;

                Localizer.ActiveLanguage = languageID;
                OnPropertyChanged("ActiveLanguageID");

                LanguageChanged();
            }
        }

        public Localizer Localizer { get; set; }

        private void LanguageChanged()
        {
            OnPropertyChanged("Item[]");
            OnPropertyChanged("ActiveLanguage");

            if (LanguageChangedEvent != null)
                LanguageChangedEvent.Invoke(this, new LanguageChangedEventArgs() { LanguageIdentifier = Localizer.ActiveLanguage });
        }

        public bool UpdateLanguageConfig(string assemblyName, string key, IList<Tuple<string, string>> data)
        {
            return false;
        }

        public string this[string key]
        {
            get
            {
                // In the designer the text is the key with "DT" appended, so key "Title" shows
                // "TitleDT", and the Localizer is not called.
                if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                    return key + "DT";
                else
                    return Localizer.GetText(key);
            }
        }

        public string this[string languageId, string key]
        {
            get
            {
                if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                    return key + "DT";
                else
                    return Localizer.GetTextByLanguageId(languageId, key);
            }
        }

        public BindingIndexer Bind
        {
            get { return new BindingIndexer(this); }
        }

        public Binding GetBinding(string key)
        {
            var binding = new Binding();
            binding.Source = this;
            // For key "Title" the path is "[Title]", which WPF resolves to this[string key], and
            // that indexer is refreshed by the "Item[]" notification.
            binding.Path = new PropertyPath(string.Format("[{0}]", key));
            return binding;
        }

        public Binding GetBinding(string key, string assemblyName)
        {
            // The texts are not kept per assembly, so the key alone selects the text, in the
            // active language. "[key,assemblyName]" would reach this[languageId, key] instead.
            var binding = new Binding();
            binding.Source = this;
            binding.Path = new PropertyPath(string.Format("[{0}]", key));
            return binding;
        }

        public MultiBinding GetMultiBinding(List<string> keys)
        {
            var binding = new MultiBinding();

            binding.Converter = new MultiBindingStringListConverter();

            // Adds one child binding per key, in list order, and MultiBindingStringListConverter
            // combines their values.
            for (int i = 0; i < keys.Count; ++i)
                binding.Bindings.Add(GetBinding(keys[i]));

            return binding;
        }

        #region INotifyPropertyChanged Members

        public virtual event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }

    /// <summary>
    /// Lets code or XAML write Bind["key"] to get a binding equal to GetBinding(key). A new
    /// BindingIndexer is created each time Bind is read.
    /// </summary>
    public class BindingIndexer
    {
        LocText parent;
        public BindingIndexer(LocText parent) { this.parent = parent; }

        public Binding this[string key]
        {
            get
            {
                var binding = new Binding();
                binding.Source = parent;
                binding.Path = new PropertyPath(string.Format("[{0}]", key));
                return binding;
            }
        }

    }
}

/*
 * Loads per-language key-to-text tables from the XML files of a folder and answers lookups for the
 * active language. An unknown language or key falls back to the key itself. ReadLanguageData must
 * run before any lookup finds a text; the ActiveLanguage setter and GetText both resolve through
 * the same dictionary by language ID. A multi-value converter turns a binding's values into a list
 * of strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Xml.Linq;

namespace CommonWPF.Localization
{
    public delegate void LanguageChangedEventHandler(object sender, LanguageChangedEventArgs e);

    public class LanguageChangedEventArgs : EventArgs
    {
        public string LanguageIdentifier { get; set; }
    }

    public class LanguageDefinition
    {
        public string ID { get; set; }

        public Dictionary<string, string> Texts { get; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Holds the texts of every language file in a folder. A file is named after its language
    /// (de.xml, en.xml) and holds &lt;Text Key="..."&gt;text&lt;/Text&gt; elements; the first file
    /// by name is active after reading.
    /// </summary>
    public class Localizer
    {
        /// <summary>
        /// Keyed by file name without extension with the default case-sensitive comparer, so "DE"
        /// and "de" would be two languages.
        /// </summary>
        private readonly Dictionary<string, LanguageDefinition> _languages = new Dictionary<string, LanguageDefinition>();

        public LanguageDefinition ActiveLanguageDefinition { get; private set; }

        public string ActiveLanguage
        {
            get { return ActiveLanguageDefinition == null ? null : ActiveLanguageDefinition.ID; }
            set
            {
                LanguageDefinition definition;
                // An unknown ID gets a fresh empty definition that is not stored, so every lookup
                // then returns its key; a null value throws from TryGetValue.
                if (!_languages.TryGetValue(value, out definition))
                    definition = new LanguageDefinition() { ID = value };
                ActiveLanguageDefinition = definition;
            }
        }

        public void ReadLanguageData(string languageDir)
        {
            var files = Directory.GetFiles(languageDir, "*.xml");
            // Sorted case-insensitively so the first file does not depend on directory order: with
            // de.xml and en.xml, de becomes active if none is yet.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            foreach (var file in files)
            {
                var definition = new LanguageDefinition() { ID = Path.GetFileNameWithoutExtension(file) };
                foreach (var text in XDocument.Load(file).Root.Elements("Text"))
                    definition.Texts[(string)text.Attribute("Key")] = text.Value;

                // Reading a folder again replaces a definition with the same ID; lookups go by ID,
                // so the new texts take effect.
                _languages[definition.ID] = definition;
                if (ActiveLanguageDefinition == null)
                    ActiveLanguageDefinition = definition;
            }
        }

        public string GetText(string key)
        {
            return GetTextByLanguageId(ActiveLanguage, key);
        }

        public string GetTextByLanguageId(string languageId, string key)
        {
            LanguageDefinition definition;
            string text;
            if (languageId != null && _languages.TryGetValue(languageId, out definition) && definition.Texts.TryGetValue(key, out text))
                return text;
            // Also reached for a null language, so with nothing loaded GetText("Title") returns
            // "Title".
            return key;
        }
    }

    /// <summary>
    /// Hands the texts of a multi binding on as one list, in the order of its bindings.
    /// </summary>
    public class MultiBindingStringListConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var list = new List<string>();
            foreach (var value in values)
                list.Add(value as string);
            return list;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

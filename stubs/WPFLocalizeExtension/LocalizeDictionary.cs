// Stand-in for WPFLocalizeExtension's LocalizeDictionary (the library is served by no registry):
// only the members the configuration tool calls, written from its callers.
using System.ComponentModel;
using System.Globalization;
using System.Threading;

namespace WPFLocalizeExtension.Engine
{
    /// <summary>
    /// Holds the culture used for every lookup and tells its listeners when it changes.
    /// </summary>
    public class LocalizeDictionary : INotifyPropertyChanged
    {
        private static readonly LocalizeDictionary _instance = new LocalizeDictionary();
        private CultureInfo _culture = Thread.CurrentThread.CurrentUICulture;

        public event PropertyChangedEventHandler PropertyChanged;

        public static LocalizeDictionary Instance
        {
            get { return _instance; }
        }

        public CultureInfo Culture
        {
            get { return _culture; }
            set
            {
                if (value == null || value.Equals(_culture))
                {
                    return;
                }
                _culture = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Culture"));
            }
        }
    }
}

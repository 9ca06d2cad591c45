/*
 * One row of a list of available updates, meant for data binding. The descriptive fields are set
 * once and raise no notification. The check box, status, tone and detail raise PropertyChanged so
 * bound views refresh as an update proceeds.
 */
using System.ComponentModel;

namespace Janitor {
    public class UpdateItem : INotifyPropertyChanged {
        public string Name { get; set; }
        public string Id { get; set; }
        public string Version { get; set; }
        public string Available { get; set; }
        public string Source { get; set; }
        // winget can't read the installed version, even when Version shows the one found on disk.
        public bool VersionUnknown { get; set; }
        /// <summary>
        /// New rows start checked, with status "Update available", tone "Info" and an empty detail.
        /// </summary>
        bool _checked = true;
        string _status = "Update available";
        string _tone = "Info";
        string _detail = "";
        /// <summary>
        /// Every set raises PropertyChanged, even when the value doesn't change.
        /// </summary>
        public bool IsChecked { get { return _checked; } set { _checked = value; OnChanged("IsChecked"); } }
        public string Status  { get { return _status; } set { _status = value; OnChanged("Status"); } }
        public string Tone    { get { return _tone; } set { _tone = value; OnChanged("Tone"); } }
        public string Detail  { get { return _detail; } set { _detail = value; OnChanged("Detail"); } }
        void OnChanged(string p) { PropertyChangedEventHandler h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(p)); }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}

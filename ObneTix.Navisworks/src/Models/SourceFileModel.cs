/*
 * Source-file record mapped to the JSON keys idSourceFiles, FileName and file_discipline, which
 * also serves as a view model through ViewModelBase; its display properties show fallback text
 * while unset.
 */
using System.Collections.ObjectModel;
using ObneTix.Navisworks.UI.ViewModel;
using Newtonsoft.Json;

namespace ObneTix.Navisworks.Models
{
    /// <summary>
    /// Represents a source file with properties for its ID, file name, discipline and registered status.
    /// </summary>
    public class SourceFileModel : ViewModelBase
    {
        [JsonProperty("idSourceFiles")]
        public int IdSourceFiles { get; set; }

        [JsonProperty("FileName")]
        public string FileName { get; set; }

        [JsonProperty("file_discipline")]
        public string FileDiscipline { get; set; }

        private string _registeredFileName;
        public string RegisteredFileName
        {
            // Reads "Not Registered" while unset or set to null.
            get => _registeredFileName ?? "Not Registered";
            set => SetProperty(ref _registeredFileName, value);
        }

        private string _discipline;
        public string Discipline
        {
            // Falls back to the JSON discipline, then "Not Set"; e.g. with nothing assigned and
            // file_discipline "MEP" it reads "MEP".
            get => _discipline ?? FileDiscipline ?? "Not Set";
            set => SetProperty(ref _discipline, value);
        }

        public ObservableCollection<string> UnselectedFileOptions { get; set; } = new ObservableCollection<string>();
    }
}

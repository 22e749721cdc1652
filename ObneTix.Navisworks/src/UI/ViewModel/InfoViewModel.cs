using System.Reflection;

namespace ObneTix.Navisworks.UI.ViewModel
{
    /// <summary>
    /// What the Info window shows: the plug-in's title and version, read from its assembly.
    /// </summary>
    public class InfoViewModel : ViewModelBase
    {
        public InfoViewModel()
        {
            var assembly = typeof(InfoViewModel).Assembly;
            Title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
            Version = assembly.GetName().Version.ToString();
        }

        public string Title { get; }
        public string Version { get; }
    }
}

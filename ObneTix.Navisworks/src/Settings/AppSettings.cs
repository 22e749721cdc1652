/*
 * Holds settings read from AppSettings.json, here the Manage button's URL.
 */
namespace ObneTix.Navisworks.Settings
{
    public class AppSettings
    {
        public string ManageButtonUrl { get; set; }
    }
}

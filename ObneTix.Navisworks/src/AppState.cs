/*
 * Holds the chosen workspace and project process-wide, for the command handlers to read.
 */
using ObneTix.Navisworks.Models;

namespace ObneTix.Navisworks
{
    public static class AppState
    {
        public static WorkspaceData SelectedWorkspace { get; set; }
        public static Project SelectedProject { get; set; }
    }
}

using System.Collections.Generic;
using Newtonsoft.Json;

namespace ObneTix.Navisworks.Models
{
    /// <summary>
    /// Represents a project with its identifying properties.
    /// </summary>
    public class Project
    {
        /// <summary>
        /// Underscored names match the server's field names by default name binding, since no
        /// attributes rename them.
        /// </summary>
        public int Project_id { get; set; }
        public string Project_name { get; set; }
    }

    /// <summary>
    /// Represents the data model for a workspace, containing the workspace's identifier, name, and its associated projects.
    /// </summary>
    public class WorkspaceData
    {
        public string Workspace { get; set; }
        public string Workspace_name { get; set; }
        public List<Project> Projects { get; set; }
    }
}

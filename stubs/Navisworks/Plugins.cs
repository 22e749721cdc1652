// Stand-in for the Navisworks API (a CAD host, not rebuilt): the plug-in base classes and the
// attributes that declare a plug-in and its ribbon, and the host's main window.
using System;

namespace Autodesk.Navisworks.Api.Plugins
{
    public abstract class Plugin
    {
    }

    public class DockPanePlugin : Plugin
    {
        public bool Visible { get; set; }
    }

    public class PluginRecord
    {
        private readonly Plugin _plugin;

        public PluginRecord(Plugin plugin)
        {
            _plugin = plugin;
        }

        public Plugin LoadPlugin() => _plugin;
    }

    public class CommandState
    {
        public bool IsEnabled { get; set; }
        public bool IsVisible { get; set; }
        public bool IsChecked { get; set; }
    }

    /// <summary>
    /// The host creates the plug-in and calls ExecuteCommand for each ribbon button, and for the
    /// messages sent to its main window.
    /// </summary>
    public abstract class CommandHandlerPlugin : Plugin
    {
        public abstract int ExecuteCommand(string commandId, params string[] parameters);

        public virtual CommandState CanExecuteCommand(string commandId) => new CommandState { IsEnabled = true, IsVisible = true };

        public virtual bool TryShowCommandHelp(string commandId) => false;

        public virtual bool CanExecuteRibbonTab(string ribbonTabId) => true;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId)
        {
            Name = name;
            DeveloperId = developerId;
        }

        public string Name { get; }
        public string DeveloperId { get; }
        public string DisplayName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RibbonLayoutAttribute : Attribute
    {
        public RibbonLayoutAttribute(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StringsAttribute : Attribute
    {
        public StringsAttribute(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RibbonTabAttribute : Attribute
    {
        public RibbonTabAttribute(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public string DisplayName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CommandAttribute : Attribute
    {
        public CommandAttribute(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public string DisplayName { get; set; }
        public string Icon { get; set; }
        public string LargeIcon { get; set; }
        public string ToolTip { get; set; }
    }
}

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>
        /// The handle of the host's main window; none here, so zero.
        /// </summary>
        public static IntPtr ApplicationWindow { get; }
    }
}

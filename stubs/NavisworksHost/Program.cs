// Stand-in for Navisworks as the host of the plug-in: it opens an empty model, creates the
// plug-in's App and calls ExecuteCommand with the command id and parameters from its command
// line, as the ribbon and the switchback message do. It needs WPF, so it runs on Windows only.
using System;
using System.Linq;
using System.Windows;
using Autodesk.Navisworks.Api;
using ObneTix.Navisworks;
using Application = System.Windows.Application;

namespace NavisworksHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: NavisworksHost <command id> [parameters...]");
                return 1;
            }

            var document = new Document { FileName = "Model.nwd", Title = "Model" };
            document.Models.Add(new Model { FileName = document.FileName, RootItem = new ModelItem { DisplayName = document.FileName, InstanceGuid = Guid.NewGuid() } });
            Autodesk.Navisworks.Api.Application.ActiveDocument = document;
            Autodesk.Navisworks.Api.Application.MainDocument = document;

            var application = new Application { ShutdownMode = ShutdownMode.OnLastWindowClose };
            application.Startup += (sender, e) => new App().ExecuteCommand(args[0], args.Skip(1).ToArray());
            return application.Run();
        }
    }
}

/*
 * Checks that ConfiguratorViewModel pairs each file of the active model with the service's
 * registered source files, offers the registered files no row has taken, and that MakeItSo keeps
 * the chosen workspace and project in AppState.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using ObneTix.Navisworks;
using ObneTix.Navisworks.Models;
using ObneTix.Navisworks.Services;
using ObneTix.Navisworks.UI.ViewModel;
using Xunit;

namespace ObneTix.Tests
{
    [Collection("Service")]
    public class ConfiguratorViewModelTests
    {
        private readonly LocalService _service;

        public ConfiguratorViewModelTests(LocalService service)
        {
            _service = service;
        }

        [Fact]
        public async Task ModelFilesAreMatchedToRegisteredSourceFiles()
        {
            Application.ActiveDocument = TestModel.Site();
            // arch.NWC differs from the model's Arch.nwc only in case and must still match it;
            // Old.nwc matches no model file.
            _service.Reset(200, "[{\"idSourceFiles\":11,\"FileName\":\"arch.NWC\",\"file_discipline\":\"ARC\"}," +
                                "{\"idSourceFiles\":12,\"FileName\":\"Old.nwc\",\"file_discipline\":\"MEP\"}]");
            var workspace = new WorkspaceData { Workspace = "ws-1", Workspace_name = "Main" };
            var project = new Project { Project_id = 5, Project_name = "Tower" };
            var viewModel = new ConfiguratorViewModel(new ApiService(), "jwt-1", workspace, project);

            await viewModel.LoadSourceFiles();

            // The rows follow the model tree: the root file first, then its two children.
            Assert.Equal(new[] { "Site.nwd", "Arch.nwc", "MEP.nwc" }, viewModel.SourceFiles.Select(row => row.FileName));
            var arch = viewModel.SourceFiles[1];
            Assert.Equal((11, "ARC", "arch.NWC"), (arch.IdSourceFiles, arch.Discipline, arch.RegisteredFileName));
            // MEP.nwc has no registered file of the same name, so its row shows Not Registered.
            Assert.Equal("Not Registered", viewModel.SourceFiles[2].RegisteredFileName);
            // Every row offers the same choices: the registered files that no row took, plus New.
            // arch.NWC is absent because Arch.nwc took it.
            Assert.All(viewModel.SourceFiles, row => Assert.Equal(new[] { "Old.nwc", "New" }, row.UnselectedFileOptions));
            // The options are ARC and MEP, the same as the disciplines of the two registered
            // files.
            Assert.Equal(new[] { "ARC", "MEP" }, viewModel.DisciplineOptions);

            // Assert.Same below proves MakeItSo keeps the very workspace and project objects, not
            // copies.
            viewModel.MakeItSo();

            Assert.Same(workspace, AppState.SelectedWorkspace);
            Assert.Same(project, AppState.SelectedProject);
        }
    }
}

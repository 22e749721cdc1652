/*
 * Opens the clash sync window and binds it to a ClashSyncsViewModel built from the API service,
 * token, workspace id and project id it receives.
 */
using ObneTix.Navisworks.Services;
using ObneTix.Navisworks.UI.ViewModel;
using System.Windows;

namespace ObneTix.Navisworks.UI.Views
{
    public partial class ClashSyncsView : Window
    {
        public ClashSyncsView(ApiService apiService, string jwt, string workspaceId, int projectId)
        {
            InitializeComponent();

            // Set the DataContext for the ClashSyncsView window.
            this.DataContext = new ClashSyncsViewModel(apiService, jwt, workspaceId, projectId);
        }
    }
}

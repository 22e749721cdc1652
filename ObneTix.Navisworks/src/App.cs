/*
 * Registers a Navisworks ribbon plugin whose command handler opens the ObneTix windows, handles
 * login and logout, and answers switchback links. The static constructor works out the per-user
 * plugin folder and hooks assembly resolution so dependencies load from its libs subfolder. The
 * instance constructor then creates the shared ApiService, reads login state from the stored token
 * and loads AppSettings. ExecuteCommand maps each ribbon command id to a handler, and most
 * handlers first check for a stored JWT and for the workspace and project held in AppState before
 * opening a window. Login state lives both in _isLoggedIn and in JwtStorage, and CheckLoginState
 * brings the field back in line with storage.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api.Plugins;
using Newtonsoft.Json;
using ObneTix.Navisworks.Settings;
using ObneTix.Navisworks.Services;
using ObneTix.Navisworks.UI.Views;
using System.Diagnostics;
using Autodesk.Windows;
using System.Reflection;
using ObneTix.Navisworks.UI.ViewModel;
using System.Collections.Specialized;
using System.Web;
using System.Linq;
using NetPath = System.IO.Path;
using Wpf = System.Windows;

namespace ObneTix.Navisworks
{
    /// <summary>
    /// Each Command id declared here has a matching case in ExecuteCommand; ID_SWITCHBACK_COMMAND
    /// is handled there as well without being declared here.
    /// </summary>
    [Plugin("CustomRibbonCommandHandler", "ADSK", DisplayName = "Custom Ribbon")]
    [RibbonLayout("CustomRibbon.xaml")]
    [Command("ID_Button_1", DisplayName = "Configure", Icon = "Configure_16px.png", LargeIcon = "Configure_32px.png", ToolTip = "Configure")]
    [Strings("CustomRibbon.name")]
    [RibbonTab("ID_CustomTab_1", DisplayName = "Custom Tab 1")]
    [Command("ID_Button_2", DisplayName = "Sync", Icon = "Sync_16px.png", LargeIcon = "Sync_32px.png", ToolTip = "Sync")]
    [Command("ID_Button_9", DisplayName = "Clashes", Icon = "Sync_16px.png", LargeIcon = "Sync_32px.png", ToolTip = "Clashes")]
    [Command("ID_Button_3", DisplayName = "Analytics", Icon = "WellaVoCloudLogo16.png", LargeIcon = "WellaVoCloudLogo32.png", ToolTip = "Analytics")]
    [Command("ID_Button_4", DisplayName = "Automation", Icon = "Automation_16px.png", LargeIcon = "Automation_32px.png", ToolTip = "Automation")]
    [Command("ID_Button_5", DisplayName = "Manage", Icon = "Manage_16px.png", LargeIcon = "Manage_32px.png", ToolTip = "Manage")]
    [Command("ID_Button_6", DisplayName = "Schedule", Icon = "Autopilot_16px.png", LargeIcon = "Autopilot_32px.png", ToolTip = "Schedule")]
    [Command("ID_Button_7", DisplayName = "Info", Icon = "Info_16px.png", LargeIcon = "Info_32px.png", ToolTip = "Info")]
    [Command("ID_Button_8", DisplayName = "Login/Logout", Icon = "Login_Logout_16.png", LargeIcon = "Login_Logout_32.png", ToolTip = "Login/Logout")]
    public class App : CommandHandlerPlugin
    {
        /// <summary>
        /// Shared by the configurator, analytics and clash windows; the sync window builds its own
        /// instance instead.
        /// </summary>
        private readonly ApiService _apiService;
        private readonly AppSettings _settings;
        /// <summary>
        /// Mirrors whether JwtStorage holds a non-empty token; it is set by CheckLoginState and by
        /// login and logout, and read by the configure and login/logout commands.
        /// </summary>
        private bool _isLoggedIn;

        /// <summary>
        /// Set once in the static constructor before the resolve handler is hooked, because the
        /// handler reads it.
        /// </summary>
        private static readonly string PluginDirectory;

        static App()
        {
            PluginDirectory = GetPluginDirectory();
            // Hooking here registers the handler once per AppDomain, before any instance can need
            // a dependency.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Only the simple name is used, so a request for any version or culture of an assembly
            // maps to the single file libs\Name.dll.
            var assemblyName = new AssemblyName(args.Name);
            string assemblyPath = NetPath.Combine(PluginDirectory, "libs", assemblyName.Name + ".dll");

            if (File.Exists(assemblyPath))
            {
                return Assembly.LoadFrom(assemblyPath);
            }

            // Returning null lets other resolve handlers, or the default load failure, take over.
            return null;
        }

        public App()
        {
            // The steps run in order, and an exception in any step skips the ones after it; the
            // error is logged and swallowed so the constructor still completes.
            try
            {
                Logger.Log("Plugin initialization started.");
                _apiService = new ApiService();
                // Reads the stored token so that a login from an earlier session counts as logged
                // in.
                CheckLoginState();
                LogAssemblyVersions();
                _settings = LoadSettings();
                Logger.Log("Plugin initialization completed successfully.");
            }
            catch (Exception ex)
            {
                Logger.Log($"Error during plugin initialization: {ex.Message}");
                Logger.Log($"StackTrace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Always returns 0. Exceptions thrown synchronously by a handler are logged and shown
        /// here, but those raised inside the Task.Run body are not caught by this try.
        /// </summary>
        public override int ExecuteCommand(string commandId, params string[] parameters)
        {
            try
            {
                Logger.Log($"Executing command: {commandId}");
                switch (commandId)
                {
                    case "ID_Button_1":
                        ShowConfiguratorInitWindow();
                        break;
                    case "ID_Button_2":
                        // Task.Run returns at once, leaving the host's UI thread free.
                        // ShowSyncOptionsView then marshals the window creation back
                        // through the dispatcher.
                        Task.Run(() => ShowSyncOptionsView());
                        break;
                    case "ID_Button_3":
                        ShowAnalyticsView();
                        break;
                    case "ID_Button_4":
                        ShowSpeedTestView();
                        break;
                    case "ID_Button_5":
                        // Opens the configured URL through the shell, so whatever program is
                        // registered for that URL handles it.
                        Process.Start(_settings.ManageButtonUrl);
                        break;
                    case "ID_Button_6":
                        ShowClashImageExtractionView();
                        break;
                    case "ID_Button_7":
                        ShowInfoView();
                        break;
                    case "ID_Button_8":
                        HandleLoginLogout();
                        break;
                    case "ID_Button_9":
                        ShowClashSyncsWindow();
                        break;
                    case "ID_SWITCHBACK_COMMAND":
                        // Without parameters the command does nothing.
                        if (parameters.Length > 0)
                        {
                            Uri uri = new Uri(parameters[0]);
                            NameValueCollection query = HttpUtility.ParseQueryString(uri.Query);
                            // Segments keep their trailing slash, so the fourth segment is
                            // trimmed. For a path /a/b/test/ the segments are "/", "a/", "b/" and
                            // "test/", giving the action "test". A path with fewer than four
                            // segments throws here and ends in the error box below.
                            string action = uri.Segments[3].TrimEnd('/');
                            // An action other than these two is ignored silently.
                            switch (action)
                            {
                                case "test":
                                    Wpf.MessageBox.Show("Navisworks plugin received test command", "ObneTix Sync Test", Wpf.MessageBoxButton.OK, Wpf.MessageBoxImage.Information);
                                    break;
                                case "elementnavisguid":
                                    // The full URI string is passed on, not the parts parsed
                                    // above.
                                    SwitchbackHandler.HandleSwitchback(parameters[0]);
                                    break;
                            }
                        }
                        break;
                    default:
                        Wpf.MessageBox.Show("Unknown command ID: " + commandId);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error executing command {commandId}: {ex.Message}");
                Logger.Log($"StackTrace: {ex.StackTrace}");
                Wpf.MessageBox.Show($"An error occurred: {ex.Message}\n\nPlease check the log file for more details.", "Error", Wpf.MessageBoxButton.OK, Wpf.MessageBoxImage.Error);
            }
            return 0;
        }

        /// <summary>
        /// Opens modally, so the command returns only after the dialog is closed.
        /// </summary>
        private void ShowClashImageExtractionView()
        {
            var view = new ClashImageExtractionView();
            view.ShowDialog();
        }

        private void ShowSpeedTestView()
        {
            var view = new SpeedTestView();
            view.ShowDialog();
        }

        /// <summary>
        /// Writes the name and version of each DLL in the libs folder to the log by reading its
        /// metadata, without loading it. A file that isn't a readable assembly logs its own error
        /// and the loop goes on. A missing libs folder makes Directory.GetFiles throw, which
        /// reaches the constructor's catch.
        /// </summary>
        private static void LogAssemblyVersions()
        {
            string libsPath = NetPath.Combine(PluginDirectory, "libs");
            foreach (string dllPath in Directory.GetFiles(libsPath, "*.dll"))
            {
                try
                {
                    AssemblyName assemblyName = AssemblyName.GetAssemblyName(dllPath);
                    Logger.Log($"Assembly: {assemblyName.Name}, Version: {assemblyName.Version}");
                }
                catch (Exception ex)
                {
                    Logger.Log($"Error loading assembly info for {NetPath.GetFileName(dllPath)}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// async void: the login and the windows run from here, but exceptions have no awaiting
        /// caller and the command returns before login finishes, so they are logged and shown
        /// here.
        /// </summary>
        private async void ShowConfiguratorInitWindow()
        {
            try
            {
                // When not logged in, the configurator opens only if the login succeeds; a
                // cancelled or failed login ends here with no window.
                if (!_isLoggedIn)
                {
                    if (await HandleLogin())
                    {
                        ShowConfiguratorInitWindowInternal();
                    }
                }
                else
                {
                    ShowConfiguratorInitWindowInternal();
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error executing command ID_Button_1: {ex.Message}");
                Wpf.MessageBox.Show($"An error occurred: {ex.Message}\n\nPlease check the log file for more details.", "Error", Wpf.MessageBoxButton.OK, Wpf.MessageBoxImage.Error);
            }
        }

        private void ShowAnalyticsView()
        {
            // Both selections must be present; a stored token is not checked here.
            if (AppState.SelectedWorkspace == null || AppState.SelectedProject == null)
            {
                Wpf.MessageBox.Show("Please configure a workspace and project first.", "Configuration Required", Wpf.MessageBoxButton.OK, Wpf.MessageBoxImage.Warning);
                return;
            }
            var analyticsView = new AnalyticsView(AppState.SelectedWorkspace, AppState.SelectedProject, _apiService);
            analyticsView.Show();
        }

        /// <summary>
        /// Runs on a thread-pool thread via Task.Run. That is why only the window creation is sent
        /// through the dispatcher. The message boxes before it are shown off the UI thread.
        /// </summary>
        private void ShowSyncOptionsView()
        {
            string jwt = JwtStorage.GetJwt();

            if (string.IsNullOrEmpty(jwt))
            {
                Wpf.MessageBox.Show("Please log in first.");
                return;
            }

            if (AppState.SelectedWorkspace == null || AppState.SelectedProject == null)
            {
                Wpf.MessageBox.Show("Please configure a workspace and project first.",
                    "Configuration Required",
                    Wpf.MessageBoxButton.OK,
                    Wpf.MessageBoxImage.Warning);
                return;
            }

            // A fresh ApiService has its own HttpClient, so any Authorization header set through
            // it stays off the shared _apiService client.
            var apiService = new ApiService();

            var viewModel = new SyncOptionsViewModel(apiService, jwt);

            // Invoke blocks this pool thread until the delegate finishes; Show is modeless, so
            // that happens as soon as the window is open.
            Wpf.Application.Current.Dispatcher.Invoke(() =>
            {
                var syncOptionsView = new SyncOptionsView(viewModel);
                syncOptionsView.Show();
            });
        }

        private void ShowConfiguratorInitWindowInternal()
        {
            // Reads the token from storage on each call rather than trusting _isLoggedIn, so it
            // reflects the latest saved value.
            var initView = new ConfiguratorInitView(_apiService, JwtStorage.GetJwt());
            // ShowDialog returns true only when the dialog set DialogResult to true; closing or
            // cancelling it gives false or null and stops here.
            if (initView.ShowDialog() == true)
            {
                var configView = new ConfiguratorView(
                    _apiService,
                    JwtStorage.GetJwt(),
                    initView.SelectedWorkspace,
                    initView.SelectedProject
                );
                // ConfiguratorView is modeless, so Show returns at once and this handler runs
                // later, when the user closes the view, handing focus back to the main Navisworks
                // window.
                configView.Closed += (sender, args) =>
                {
                    NativeMethods.SetForegroundWindow(ComponentManager.ApplicationWindow);
                };
                configView.Show();
            }
        }

        private void ShowInfoView()
        {
            var infoView = new InfoView();
            infoView.ShowDialog();
        }

        /// <summary>
        /// Makes the same token and selection checks as ShowSyncOptionsView, but runs on the
        /// calling thread, uses the shared _apiService and opens the window modally.
        /// </summary>
        private void ShowClashSyncsWindow()
        {
            string jwt = JwtStorage.GetJwt();

            if (string.IsNullOrEmpty(jwt))
            {
                Wpf.MessageBox.Show("Please log in first.");
                return;
            }

            if (AppState.SelectedWorkspace == null || AppState.SelectedProject == null)
            {
                Wpf.MessageBox.Show("Please configure a workspace and project first.",
                    "Configuration Required",
                    Wpf.MessageBoxButton.OK,
                    Wpf.MessageBoxImage.Warning);
                return;
            }

            // Instantiate ClashSyncsView directly
            var clashSyncsView = new ClashSyncsView(
                _apiService,
                jwt,
                AppState.SelectedWorkspace.Workspace,
                AppState.SelectedProject.Project_id
            );

            clashSyncsView.ShowDialog();
        }

        /// <summary>
        /// Reports every command as enabled and visible whatever the login or selection state; the
        /// handlers make their own checks.
        /// </summary>
        public override CommandState CanExecuteCommand(string commandId)
        {
            return new CommandState { IsEnabled = true, IsVisible = true, IsChecked = false };
        }

        /// <summary>
        /// Shows a placeholder message for any id and returns true to report the help request as
        /// handled.
        /// </summary>
        public override bool TryShowCommandHelp(string commandId)
        {
            Wpf.MessageBox.Show("Showing Help for command with the Id " + commandId);
            return true;
        }

        public override bool CanExecuteRibbonTab(string ribbonTabId)
        {
            return true;
        }

        /// <summary>
        /// Chooses on _isLoggedIn: logout clears the stored token, while login goes to HandleLogin,
        /// which shows its own errors.
        /// </summary>
        private async void HandleLoginLogout()
        {
            try
            {
                if (_isLoggedIn)
                {
                    JwtStorage.ClearJwt();
                    _isLoggedIn = false;
                    Wpf.MessageBox.Show("Logged out successfully");
                }
                else
                {
                    await HandleLogin();
                }
            }
            catch (Exception ex)
            {
                Wpf.MessageBox.Show("Login/Logout error: " + ex.Message);
            }
            // Runs after both branches and after a caught error, so _isLoggedIn again matches what
            // JwtStorage holds.
            CheckLoginState();
        }

        /// <summary>
        /// Returns true only when the dialog is confirmed and a non-empty token has been saved.
        /// Cancelling returns false with no message. Any exception from the request or from saving
        /// is shown as a login failure and also returns false.
        /// </summary>
        private async Task<bool> HandleLogin()
        {
            LoginWindowView loginWindow = new LoginWindowView();
            if (loginWindow.ShowDialog() == true)
            {
                try
                {
                    // The region string comes from the entry chosen in the dialog.
                    string accessToken = await _apiService.Login(
                        loginWindow.Username,
                        loginWindow.Password,
                        loginWindow.SelectedRegion.Region
                    );
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        JwtStorage.SaveJwt(accessToken);
                        _isLoggedIn = true;
                        Wpf.MessageBox.Show("Logged in successfully");
                        return true;
                    }
                    else
                    {
                        Wpf.MessageBox.Show("Login failed: Empty token received");
                    }
                }
                catch (Exception ex)
                {
                    Wpf.MessageBox.Show("Login failed: " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the per-user roaming install path from the version suffix. For example, version
        /// "2024" gives ...\Autodesk\Navisworks Manage 2024\Plugins\ObneTix.Navisworks.2024.
        /// </summary>
        private static string GetPluginDirectory()
        {
            string version = GetNavisworksVersion();
            return NetPath.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Navisworks Manage " + version, "Plugins",
                "ObneTix.Navisworks." + version
            );
        }

        private static string GetNavisworksVersion()
        {
            var titleAttribute = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false)
                .OfType<AssemblyTitleAttribute>().FirstOrDefault();
            // Takes the text after the last dot of the assembly title. For example,
            // "ObneTix.Navisworks.2024" gives "2024". Without a title attribute this returns
            // null, and the path then has an empty version.
            return titleAttribute?.Title.Split('.').Last();
        }

        /// <summary>
        /// An empty string counts as logged out, the same as no token; GetJwt also returns null
        /// when the stored value can't be decrypted.
        /// </summary>
        private void CheckLoginState()
        {
            string jwt = JwtStorage.GetJwt();
            _isLoggedIn = !string.IsNullOrEmpty(jwt);
        }

        /// <summary>
        /// Reads AppSettings.json from the folder of the loaded assembly, which need not be
        /// PluginDirectory. After showing the error it rethrows, and the constructor's catch then
        /// logs it.
        /// </summary>
        private AppSettings LoadSettings()
        {
            try
            {
                return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(NetPath.Combine(NetPath.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "AppSettings.json")));
            }
            catch (Exception ex)
            {
                Logger.Log("Error on LoadSettings().");
                Wpf.MessageBox.Show($"An error occurred: {ex.Message}\n\nPlease check the log file for more details.", "Error", Wpf.MessageBoxButton.OK, Wpf.MessageBoxImage.Error);
                throw ex;
            }
        }
    }
}

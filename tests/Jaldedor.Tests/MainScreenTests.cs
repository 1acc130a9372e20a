/*
 * Drives the main screen's view models against the running test scan server: menu navigation, the
 * settings test and update, logout, the dashboard list and its sort, deleting a project, and the
 * error popups. Each test starts from LoggedIn, builds a window that routes to step 3, and waits
 * with Until for work the view models do in the background. Projects stay on the shared server
 * from one test to the next, so checks filter the list to the ids the test made itself.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Jaldedor.CustomControls;
using Jaldedor.Services;
using Jaldedor.Translation;
using Jaldedor.ViewModels;
using Jaldedor.ViewModels.InnerViewModels.MainScreenViewModels;
using Xunit;
using static Jaldedor.Tests.TestEnv;

namespace Jaldedor.Tests
{
    public class MainScreenTests
    {
        /// <summary>
        /// Step 3 is the main screen, reached only because LoggedIn stored the licence, the address
        /// and a token.
        /// </summary>
        internal static MainScreenViewModel Start(out MainWindowViewModel window)
        {
            window = new MainWindowViewModel();
            Assert.Equal(3u, window.CurrentStep);
            // A fresh main screen, as the login makes it.
            window.ClearMainScreenModel();
            // The task list arrives later, so callers poll it with Until.
            MainScreenViewModel.Current.LoadData();
            return (MainScreenViewModel)window.MainScreenViewModel;
        }

        private static string CreateProject(string id, bool scanned)
        {
            string ip = "127.0.0.1", port = ServerPort, token = DBService.Get(DBService.TOKEN_KEY);
            // Task.Run moves the awaits off the test's UI thread, so blocking on Result doesn't
            // wait for a continuation queued to that same thread. The project name is the id
            // upper-cased, for example "first" gives "FIRST".
            string uuid = Task.Run(() => XcalscanClient.CreateProject(ip, port, token, id, id.ToUpper(), "/src", "/build", false, new())).Result;
            if (scanned)
            {
                // A "pending" task is what the dashboard shows as Preparing.
                Task.Run(() => XcalscanClient.AddScanTaskWithStatus(ip, port, token, uuid, "pending")).Wait();
                // Spaces the tasks' start times apart so consecutive projects never tie in the
                // sort.
                System.Threading.Thread.Sleep(5);
            }
            return uuid;
        }

        [AvaloniaFact]
        public void Menu_switches_the_inner_page_and_settings_test_and_update_the_server()
        {
            LoggedIn();
            var main = Start(out var window);
            Run(main.OpenSettingsCommand);
            var settings = Assert.IsType<MainScreenSettingsViewModel>(main.CurrentInnerViewModel);
            Assert.Equal(ServerPort, settings.ServerSettings_Port);
            Run(main.CreateNewProjectCommand);
            Assert.IsType<MainScreenNewTaskViewModel>(main.CurrentInnerViewModel);
            Run(main.OpenSettingsCommand);

            // Test probes the stored server and reports through the info popup.
            Run(settings.TestCommand);
            Until(() => main.IsInfoPopupVisible);
            Assert.Equal(TranslationEngine.Instance["CheckConnectionSuccess"], main.InfoPopupText);
            Run(main.InfoPopupClose);

            // A port that nothing listens on: the update must fail, keep the stored port and stay
            // on the main screen.
            settings.ServerSettings_Port = FreePort();
            Run(settings.UpdateCommand);
            Until(() => main.IsErrorPopupVisible);
            Assert.Equal(TranslationEngine.Instance["CheckIPAndPort"], main.ErrorPopupText);
            Assert.Equal(ServerPort, DBService.Get(DBService.PORT_KEY));
            Assert.Equal(3u, window.CurrentStep);
            Run(main.ErrorPopupClose);
            Assert.False(main.IsErrorPopupVisible);

            settings.ServerSettings_Port = ServerPort;
            Run(settings.UpdateCommand);
            // A valid update drops the token and sends the window back to login (step 2).
            Until(() => window.CurrentStep == 2);
            Assert.Equal("", DBService.Get(DBService.TOKEN_KEY));

            Run(settings.BackCommand);
            Assert.IsType<MainScreenTasksViewModel>(main.CurrentInnerViewModel);
        }

        [AvaloniaFact]
        public void Logout_asks_first_then_clears_the_token()
        {
            LoggedIn();
            var main = Start(out var window);
            Run(main.LogoutCommand);
            Assert.True(main.IsLogoutPopupVisible);
            Run(main.CancelCommand);
            Assert.False(main.IsLogoutPopupVisible);
            Assert.Equal(3u, window.CurrentStep);

            Run(main.LogoutCommand);
            Run(main.LogoutYesCommand);
            Assert.Equal(2u, window.CurrentStep);
            Assert.Equal("", DBService.Get(DBService.TOKEN_KEY));
            // A new window also routes to login, so an empty token counts as logged out at start.
            Assert.Equal(2u, new MainWindowViewModel().CurrentStep);
        }

        [AvaloniaFact]
        public void Dashboard_lists_projects_by_start_time_and_the_sort_button_reverses_it()
        {
            LoggedIn();
            CreateProject("first", true);
            CreateProject("second", true);
            CreateProject("never", false);
            var main = Start(out _);
            var tasks = MainScreenTasksViewModel.Current;
            Assert.Same(tasks, main.CurrentInnerViewModel);
            // The list loads in the background; once the unscanned project appears, the load has
            // finished.
            Until(() => tasks.Tasks.Any(t => t.ProjectId == "never"));

            // Projects from other tests live on the same server, so only this test's ids are
            // compared.
            var ids = tasks.Tasks.Select(t => t.ProjectId).Where(i => i == "first" || i == "second").ToList();
            Assert.Equal(new[] { "first", "second" }, ids);
            Assert.Equal(StateOfSort.Asc, tasks.StartTimeSort);
            Assert.Equal(TaskState.Preparing, tasks.Tasks.Single(t => t.ProjectId == "first").State);
            Assert.Equal(TaskState.NeverScan, tasks.Tasks.Single(t => t.ProjectId == "never").State);

            Run(tasks.SortCommand);
            Assert.Equal(StateOfSort.Desc, tasks.StartTimeSort);
            // Waits for the list reloaded in descending order, in which the unscanned project no
            // longer comes first.
            Until(() => tasks.Tasks.First().ProjectId != "never");
            ids = tasks.Tasks.Select(t => t.ProjectId).Where(i => i == "first" || i == "second").ToList();
            Assert.Equal(new[] { "second", "first" }, ids);
        }

        [AvaloniaFact]
        public void Delete_asks_first_then_removes_the_project_from_server_and_list()
        {
            LoggedIn();
            CreateProject("doomed", false);
            var main = Start(out _);
            var tasks = MainScreenTasksViewModel.Current;
            Until(() => tasks.Tasks.Any(t => t.ProjectId == "doomed"));
            var item = tasks.Tasks.Single(t => t.ProjectId == "doomed");

            Run(tasks.DeleteCommand, item);
            Assert.True(main.IsDeleteTaskOpen);
            Run(main.CancelDeleteTask);
            Until(() => !main.IsDeleteTaskOpen);
            Assert.Contains(tasks.Tasks, t => t.ProjectId == "doomed");

            Run(tasks.DeleteCommand, item);
            Run(main.DeleteTask);
            Until(() => tasks.Tasks.All(t => t.ProjectId != "doomed"));
            Assert.False(main.IsDeleteTaskOpen);
            // Asks the server directly, with no sort, to show the delete reached the server and
            // not just the list.
            var onServer = Task.Run(() => XcalscanClient.GetTasks("127.0.0.1", ServerPort, DBService.Get(DBService.TOKEN_KEY), null)).Result;
            Assert.DoesNotContain(onServer, t => t.ProjectId == "doomed");
        }

        [AvaloniaFact]
        public void Dashboard_shows_the_error_of_a_refused_call()
        {
            LoggedIn();
            // The server rejects this token, so the load fails with an error status and shows
            // GetTasks' own code.
            DBService.Set(DBService.TOKEN_KEY, "stale");
            var main = Start(out _);
            Until(() => main.IsErrorPopupVisible);
            Assert.Equal(TranslationEngine.Instance["E_GUI_GET_TASKS_FAILED"], main.ErrorPopupText);

            Run(main.ErrorPopupClose);
            // With the stored port moved to one that nothing listens on, the reload fails before
            // any answer and shows the unreachable code instead.
            DBService.Set(DBService.PORT_KEY, FreePort());
            Run(main.DashboardCommand);
            Until(() => main.IsErrorPopupVisible);
            Assert.Equal(TranslationEngine.Instance["E_GUI_SERVER_UNREACHABLE"], main.ErrorPopupText);
        }
    }
}

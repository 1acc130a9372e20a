/*
 * Exercises the new-task form end to end. The form is filled for a small C project in a temp
 * folder and submitted, so the agent preprocesses, uploads and starts the job. A real shown window
 * is used to check the recent-config drop-down, and each stage's errors are checked too. Form and
 * SubmitUntilError hold the shared setup and the wait for an error popup.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Newtonsoft.Json.Linq;
using Jaldedor.Services;
using Jaldedor.Translation;
using Jaldedor.ViewModels;
using Jaldedor.ViewModels.InnerViewModels.MainScreenViewModels;
using Xunit;
using static Jaldedor.Tests.TestEnv;

namespace Jaldedor.Tests
{
    public class NewTaskTests
    {
        /// <summary>
        /// A logged-in main screen on its new-task page, the form filled for a small C project.
        /// </summary>
        private static MainScreenNewTaskViewModel Form(string name, out MainScreenViewModel main, out string buildPath)
        {
            LoggedIn();
            main = MainScreenTests.Start(out _);
            Run(main.CreateNewProjectCommand);
            var form = (MainScreenNewTaskViewModel)main.CurrentInnerViewModel;

            // A fresh temp folder on each call, so repeated forms never share sources or build
            // output.
            string dir = Directory.CreateTempSubdirectory("jaldedor-project-").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "src"));
            File.WriteAllText(Path.Combine(dir, "src", "main.c"), "int main(void) { return 0; }\n");
            buildPath = Path.Combine(dir, "build");
            Directory.CreateDirectory(buildPath);
            File.WriteAllText(Path.Combine(buildPath, "main.o"), "object");

            var submit = form.Submit;
            form.ProjName = name;
            form.CodePath = Path.Combine(dir, "src");
            // Submit stays disabled until the name, the code path and the build path are all set;
            // the config is not required.
            Assert.False(CanRun(submit));
            form.BuildFilePath = buildPath;
            Assert.True(CanRun(submit));
            form.Config = "{\"language\": \"c\"}";
            return form;
        }

        private static void SubmitUntilError(MainScreenNewTaskViewModel form, MainScreenViewModel main, string errorCode)
        {
            Run(form.Submit);
            // After the popup appears, checks that the loading popup was closed on the failure
            // path too.
            Until(() => main.IsErrorPopupVisible);
            Assert.Equal(TranslationEngine.Instance[errorCode], main.ErrorPopupText);
            Assert.False(main.IsLoadingPopupVisible);
        }

        [AvaloniaFact]
        public void Submit_runs_the_agent_uploads_and_starts_the_job()
        {
            var form = Form("Upload Me", out var main, out _);
            form.IsUploadToServer = true;
            Run(form.Submit);
            // Ends on success (form cleared and loading closed) or early on an error, so the next
            // asserts report the error text instead of a timeout.
            Until(() => form.ProjName == "" && !main.IsLoadingPopupVisible || main.IsErrorPopupVisible);
            Assert.Equal("", main.ErrorPopupText);
            Assert.False(main.IsErrorPopupVisible);
            Assert.Equal(0u, main.CurrentStep);

            var tasks = MainScreenTasksViewModel.Current;
            // The id comes from the name: "Upload Me" gives "uploadme".
            Until(() => tasks.Tasks.Any(t => t.ProjectId == "uploadme"));
            Assert.Equal(TaskState.Completed, tasks.Tasks.Single(t => t.ProjectId == "uploadme").State);

            // The server's copy of fileinfo.json points at the uploaded source zip.
            var info = Directory.GetFiles(ServerData, "fileinfo.json", SearchOption.AllDirectories)
                .Select(f => JObject.Parse(File.ReadAllText(f)))
                .Single(j => (string)j["projectId"] == "uploadme");
            Assert.Equal("volume_upload", (string)info["sourceType"]);
            Assert.True(File.Exists(Path.Combine(ServerData, "files", (string)info["sourceCodeFileId"], "source_code.zip")));

            // In the window's drop-down a recent config fills the box; Reset drops the choice, so
            // choosing the same entry fills the box again.
            Until(() => form.RecentConfigsList.ContainsKey("Upload Me"));
            Run(main.CreateNewProjectCommand);
            // A real window is shown so the drop-down exists as a control; Settle lets layout and
            // bindings finish first.
            var window = new Views.MainWindow { DataContext = MainWindowViewModel.Current };
            window.Show();
            Settle();
            // Picks the drop-down whose DataContext is this form, the one that lists recent
            // configs.
            var recent = window.GetVisualDescendants().OfType<ComboBox>().Single(c => c.DataContext == form);
            var used = form.RecentConfigsList.First(c => c.Key == "Upload Me");
            recent.IsDropDownOpen = true;
            recent.SelectedItem = used;
            recent.IsDropDownOpen = false;
            Assert.False(form.IsRecentConfigsPlaceholderVisible);
            Assert.Equal("{\"language\": \"c\"}", form.Config);

            var list = form.RecentConfigsList;
            Run(form.Reset);
            // Reset swaps in a new dictionary, so a change of reference shows the reload has
            // landed.
            Until(() => form.RecentConfigsList != list);
            Settle();
            Assert.Null(recent.SelectedItem);
            Assert.Equal("", form.Config);
            Assert.True(form.IsRecentConfigsPlaceholderVisible);
            // With the selection cleared, picking the same entry again counts as a change and
            // fills the box once more.
            recent.SelectedItem = used;
            Assert.Equal("{\"language\": \"c\"}", form.Config);
            window.Close();
        }

        [AvaloniaFact]
        public void Submit_shows_a_bad_config_a_failing_agent_and_a_refused_upload()
        {
            var form = Form("Broken", out var main, out string buildPath);
            form.Config = "{bad";
            // A config that does not parse is refused before any server call.
            SubmitUntilError(form, main, "CheckConfig");

            // Hiding the popup lets the next SubmitUntilError wait for a new error rather than see
            // the old one.
            main.IsErrorPopupVisible = false;
            form.Config = "{}";
            // 1000 bytes over the server's limit, so preprocessing passes but the upload is
            // refused.
            File.WriteAllBytes(Path.Combine(buildPath, "big.o"), RandomBytes(MaxUpload + 1000));
            SubmitUntilError(form, main, "E_GUI_UPLOAD_FILE_FAILED");

            main.IsErrorPopupVisible = false;
            Directory.Delete(buildPath, true);
            // Without the build folder, the preprocessing step itself fails.
            SubmitUntilError(form, main, "E_GUI_PREPROCESS_FAILED");
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            // A fixed seed gives the same bytes on every run.
            new Random(1).NextBytes(bytes);
            return bytes;
        }

        [AvaloniaFact]
        public void Project_id_keeps_only_lowercase_letters_and_digits_of_the_name()
        {
            var form = new MainScreenNewTaskViewModel();
            form.ProjName = "My App 2!";
            Assert.Equal("myapp2", form.ProjID);
            // Only ASCII lowercase letters and digits survive after lowering. Ü, ï, ö and é drop,
            // as do the space and the underscore, which leaves n, c, d and 9.
            form.ProjName = "Ünï Cödé_9";
            Assert.Equal("ncd9", form.ProjID);
        }
    }
}

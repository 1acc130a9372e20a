/*
 * Collects the inputs for a new scan task (project name, derived ID, source folder, build file or
 * folder, upload choice and a JSON scan config) and runs the whole submission. Submit works
 * through a fixed chain: parse the config, create the project on the server, register a pending
 * scan task, write a temporary config file and run the local agent on it, upload the agent's
 * output through UploadInfoAsync, then start the job. Progress, popups and step changes go through
 * the shared MainScreenViewModel.Current. CleanForm resets the form and reloads recent configs at
 * construction, on Reset and after a successful submit.
 */
using Avalonia.Controls;
using Newtonsoft.Json;
using ReactiveUI;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Jaldedor.Models;
using Jaldedor.Python;
using Jaldedor.Services;
using Jaldedor.Translation;
using Jaldedor.Views;

namespace Jaldedor.ViewModels.InnerViewModels.MainScreenViewModels
{
    public class MainScreenNewTaskViewModel : ViewModelBase
    {
        private string _BuildFilePath;

        /// <summary>
        /// Offers a choice between a file and a folder as the build path. It stores two callbacks
        /// on the shared main screen view model and only then shows the chooser, so both buttons
        /// already have an action when it appears. Each callback closes the chooser before awaiting
        /// its dialog.
        /// </summary>
        public IReactiveCommand ChooseBuildFolderDialogCommand => ReactiveCommand.Create(() =>
        {
            MainScreenViewModel.Current.ActionBuildChooseFile = async () =>
            {
                MainScreenViewModel.Current.IsBuildTypeChooseOpen = false;
                await SetBuildFolder(false);
            };
            MainScreenViewModel.Current.ActionBuildChooseFolder = async () =>
            {
                MainScreenViewModel.Current.IsBuildTypeChooseOpen = false;
                await SetBuildFolder(true);
            };
            MainScreenViewModel.Current.IsBuildTypeChooseOpen = true;
        });

        /// <summary>
        /// Fills BuildFilePath from a folder or file dialog. A blank folder result or a null file
        /// result (dialog cancelled) leaves the current path unchanged. The file branch accepts
        /// only a selection of exactly one file.
        /// </summary>
        private async Task SetBuildFolder(bool IsFolder)
        {
            if (IsFolder)
            {
                var dialog = new OpenFolderDialog();
                var res = await dialog.ShowAsync(MainWindow.Current);
                if (!string.IsNullOrWhiteSpace(res))
                {
                    BuildFilePath = res;
                }
            }
            else
            {
                var dialog = new OpenFileDialog();
                var res = await dialog.ShowAsync(MainWindow.Current);
                if (res != null && res.Length == 1)
                {
                    BuildFilePath = res[0];
                }
            }
        }
        /// <summary>
        /// Lets the user pick the source folder. A blank result from a cancelled dialog keeps the
        /// previous CodePath.
        /// </summary>
        public IReactiveCommand ChooseCodePathDialogCommand => ReactiveCommand.Create(async () =>
        {
            var dialog = new OpenFolderDialog();
            var res = await dialog.ShowAsync(MainWindow.Current);
            if (!string.IsNullOrWhiteSpace(res))
            {
                CodePath = res;
            }
        });
        public string BuildFilePath { get => _BuildFilePath; set => this.RaiseAndSetIfChanged(ref _BuildFilePath, value); }

        private string _ProjName;
        public string ProjName
        {
            get => _ProjName;
            set
            {
                this.RaiseAndSetIfChanged(ref _ProjName, value);

                // Derives ProjID from the name: spaces are removed, the text is lowercased, and
                // only runs of a–z and 0–9 are kept. For example, "My Proj-2" becomes "myproj-2",
                // the matches are "myproj" and "2", and ProjID becomes "myproj2".
                string tmp = value;

                tmp = tmp.Replace(" ", string.Empty).ToLower();

                Regex reg = new Regex("[a-z0-9]+");

                MatchCollection matches = reg.Matches(tmp);

                tmp = string.Empty;

                foreach (var cl in matches)
                {
                    tmp += cl.ToString();
                }
                // ProjID is overwritten every time the name changes, and an empty name gives an
                // empty ID.
                ProjID = tmp;
            }
        }

        private string _ProjID;
        public string ProjID
        {
            get => _ProjID; set => this.RaiseAndSetIfChanged(ref _ProjID, value);

        }

        private string _CodePath;
        public string CodePath { get => _CodePath; set => this.RaiseAndSetIfChanged(ref _CodePath, value); }

        private bool _IsUploadToServer;
        public bool IsUploadToServer { get => _IsUploadToServer; set => this.RaiseAndSetIfChanged(ref _IsUploadToServer, value); }

        private bool _IsRecentConfigsOpen;
        public bool IsRecentConfigsOpen
        {
            get => _IsRecentConfigsOpen; set
            {
                this.RaiseAndSetIfChanged(ref _IsRecentConfigsOpen, value);
                // The placeholder is toggled only while no recent config is selected; a default
                // pair has a null key. The placeholder hides while the list is open and shows
                // again when it closes.
                if (string.IsNullOrWhiteSpace(SelectedRecentConfig.Key))
                {
                    IsRecentConfigsPlaceholderVisible = !value;
                }
            }
        }

        /// <summary>
        /// Starts as true so the recent-config box shows its placeholder before anything is chosen.
        /// </summary>
        private bool _IsRecentConfigsPlaceholderVisible = true;
        public bool IsRecentConfigsPlaceholderVisible { get => _IsRecentConfigsPlaceholderVisible; set => this.RaiseAndSetIfChanged(ref _IsRecentConfigsPlaceholderVisible, value); }

        private Dictionary<string, string> _RecentConfigsList = new Dictionary<string, string>();
        public Dictionary<string, string> RecentConfigsList { get => _RecentConfigsList; set => this.RaiseAndSetIfChanged(ref _RecentConfigsList, value); }

        private KeyValuePair<string, string> _SelectedRecentConfig;
        public KeyValuePair<string, string> SelectedRecentConfig
        {
            get => _SelectedRecentConfig; set
            {
                this.RaiseAndSetIfChanged(ref _SelectedRecentConfig, value);
                // Choosing a recent config copies its value into Config, the JSON text that Submit
                // parses. Assigning the default pair sets Config to null.
                Config = value.Value;
            }
        }

        private string _Config;
        public string Config { get => _Config; set => this.RaiseAndSetIfChanged(ref _Config, value); }

        /// <summary>
        /// Hides the placeholder first and then opens the list. Because the value being set is
        /// true, the open setter can only set the placeholder to false again.
        /// </summary>
        public IReactiveCommand OpenRecentConfigs => ReactiveCommand.Create(() => 
        {
            IsRecentConfigsPlaceholderVisible = false;
            IsRecentConfigsOpen = true;
        });

        /// <summary>
        /// The command is enabled only while the name and ID are non-blank, the build path names an
        /// existing file or directory, and the code path is an existing directory. This is
        /// re-checked whenever any of those four properties changes. Each stage sets the loading
        /// text before it runs.
        /// </summary>
        public IReactiveCommand Submit => ReactiveCommand.Create(async () =>
        {
            Log.Logger.Information("New task add: starting");
            // On macOS the submission stops at once with a translated error popup, before any
            // server call.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                MainScreenViewModel.Current.ErrorPopupText = TranslationEngine.Instance["OSXNotWorking"];
                MainScreenViewModel.Current.IsErrorPopupVisible = true;
                Log.Logger.Warning("New task add: ended, not support osx now");
                return;
            }
            try
            {
                MainScreenViewModel.Current.LoadingPopupText = TranslationEngine.Instance["BeginProcess"];
                MainScreenViewModel.Current.IsLoadingPopupVisible = true;
                Dictionary<string, string> configDict;
                try
                {
                    // Config must be a JSON object whose values are all strings. A parse failure
                    // becomes an AppException with code "CheckConfig" and the parser's message.
                    configDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(Config);
                }
                catch (JsonException je)
                {
                    Log.Logger.Error("New task add: ended because incorrect config info", je.Message, je.StackTrace);
                    throw new AppException(AppException.LevelError,
                    400, AppException.ErrorCodeBadRequest, "CheckConfig", je.Message, je.Message);
                }

                MainScreenViewModel.Current.LoadingPopupText = TranslationEngine.Instance["CreateProject"];

                string proj_uuid = string.Empty;
                try
                {
                    // The server address, port and token are read from DBService on every call.
                    // The returned project uuid is used to create the scan task next.
                    proj_uuid = await XcalscanClient.CreateProject(
                   DBService.Get(DBService.IP_KEY), DBService.Get(DBService.PORT_KEY), DBService.Get(DBService.TOKEN_KEY),
                   ProjID, ProjName, CodePath, BuildFilePath, IsUploadToServer, configDict
                   );
                }
                catch(AppException e)
                {
                    Log.Logger.Error("New task add: ended because create project failed", e.Message, e.StackTrace);
                    throw e;
                }
                // A blank uuid counts as a failed creation even when the call did not throw.
                if (string.IsNullOrWhiteSpace(proj_uuid))
                {
                    string msg = "project uuid should not be null";
                    Log.Logger.Error("New task add: ended because create project failed", msg);
                    throw new AppException(AppException.LevelError,
                    500, AppException.ErrorCodeInternalError, "E_GUI_CREATE_PROJECT_FAILED", msg, msg);
                }

                    MainScreenViewModel.Current.LoadingPopupText = TranslationEngine.Instance["AddScanTask"];

                string scanTaskId = string.Empty;
                try
                {
                    // Registers the scan task with status "pending". Its id is passed to StartJob
                    // at the end.
                    scanTaskId = await XcalscanClient.AddScanTaskWithStatus(DBService.Get(DBService.IP_KEY), DBService.Get(DBService.PORT_KEY), DBService.Get(DBService.TOKEN_KEY), proj_uuid, "pending");
                }
                catch (AppException e)
                {
                    Log.Logger.Error("New task add: ended because add scanTask failed", e.Message, e.StackTrace);
                    throw e;
                }
                if (string.IsNullOrWhiteSpace(scanTaskId))
                {
                    string msg = "scan task id should not be null";
                    Log.Logger.Error("New task add: ended because add scan task failed", msg);
                    throw new AppException(AppException.LevelError,
                    500, AppException.ErrorCodeInternalError, "E_GUI_ADD_SCAN_TASK_FAILED", msg, msg);
                }


                // The parsed config is wrapped by ConstructConfig and written to a temp file,
                // which is how the agent receives it.
                string config = ConstructConfig(configDict);
                string tmpConfigPath = Path.GetTempFileName();
                using (StreamWriter outputFile = File.CreateText(tmpConfigPath))
                {
                    outputFile.WriteLine(config);
                }
                // Each path is escaped and wrapped in quotes so spaces or quotes stay inside one
                // argument. ProjID is passed unquoted; when derived from ProjName it holds only
                // lowercase letters and digits.
                string arg = $" -pc \"{EscapeArgument(tmpConfigPath)}\" -pid {ProjID} --project-path \"{EscapeArgument(CodePath)}\" --build-path \"{EscapeArgument(BuildFilePath)}\"";
                // With upload enabled the agent receives --all; otherwise it receives -p -cfi,
                // placed in front of the shared arguments.
                if (IsUploadToServer)
                {
                    arg = "--all " + arg;
                }
                else
                {
                    arg = "-p -cfi " + arg;
                }

                MainScreenViewModel.Current.LoadingPopupText = TranslationEngine.Instance["BeginToDoPreprocess"];

                // The temp config is deleted in finally, so it is removed whether the agent run
                // succeeds or throws.
                try
                {
                    Xcalagent.RunAgent(arg);
                }
                finally
                {
                    File.Delete(tmpConfigPath);
                }

                MainScreenViewModel.Current.LoadingPopupText = TranslationEngine.Instance["UploadingResult"];

                // Uploads the agent's work-directory output and returns pairs of file name and
                // server id for StartJob.
                var files = await UploadInfoAsync();

                MainScreenViewModel.Current.LoadingPopupText = TranslationEngine.Instance["StartingScanJob"];
                var res = await XcalscanClient.StartJob(DBService.Get(DBService.IP_KEY), DBService.Get(DBService.PORT_KEY), 
                    DBService.Get(DBService.TOKEN_KEY), ProjID, scanTaskId, 
                    files, CodePath, BuildFilePath, configDict, IsUploadToServer);


                // A false reply from StartJob becomes an AppException with code
                // "ErrorScartScanJob".
                if (res == false)
                {
                    string msg = "start scan failed due to incorrect response infomation";
                    Log.Logger.Warning("New task add: ended because start scan failed", msg);
                    throw new AppException(AppException.LevelError,
                    500, AppException.ErrorCodeInternalError, "ErrorScartScanJob", msg, msg);
                }
                // Reached only on full success: the main screen returns to its first step, the
                // loader hides and the form is emptied.
                MainScreenViewModel.Current.CurrentStep = 0;
                MainScreenViewModel.Current.IsLoadingPopupVisible = false;

                CleanForm();
            }
            catch (AppException e)
            {
                // Every AppException from the chain ends here, including those rethrown above, and
                // is shown through its unifyErrorCode.
                MainScreenViewModel.UpdateScreenView(e.unifyErrorCode);
            }
            catch (Exception e)
            {
                Log.Logger.Warning("New task add: ended because unknown erorr occurs, please contact Jaldedor support", e.Message, e.StackTrace);
                // Any other exception is logged and mapped to the generic "E_GUI_UNKNOWN_ERROR"
                // code.
                MainScreenViewModel.UpdateScreenView("E_GUI_UNKNOWN_ERROR");

            }
            Log.Logger.Information("New task add: ended");
        }, this.WhenAny(
                x => x.ProjName,
                x => x.ProjID,
                x => x.BuildFilePath,
                x => x.CodePath,
                    (x1, x2, x3, x4) =>
                    !string.IsNullOrWhiteSpace(x1.Sender.ProjName) &&
                    !string.IsNullOrWhiteSpace(x1.Sender.ProjID) &&
                    (File.Exists(x1.Sender.BuildFilePath) || Directory.Exists(x1.Sender.BuildFilePath)) &&
                    Directory.Exists(x1.Sender.CodePath)
               ));

        /// <summary>
        /// Escapes a value for use inside double quotes on a command line. Backslashes right before
        /// a quote are doubled and the quote gets its own backslash. Trailing backslashes are also
        /// doubled, so they cannot escape the closing quote. For example, C:\a"b\ becomes
        /// C:\a\"b\\. A null or empty value is returned unchanged.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            string escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            return Regex.Replace(escaped, "(\\\\+)$", "$1$1");
        }

        /// <summary>
        /// Edits fileinfo.json as plain text so it points at the uploaded source archive:
        /// sourceType "agent" becomes "volume_upload", and an empty sourceCodeFileId receives the
        /// given id. Matching is literal, so it depends on the exact spacing and trailing comma in
        /// the file.
        /// </summary>
        private void ModifyFileInfo(string path, string id)
        {

            string filedata = File.ReadAllText(path);

            filedata = filedata.Replace("\"sourceType\": \"agent\",", "\"sourceType\": \"volume_upload\",");
            filedata = filedata.Replace("\"sourceCodeFileId\": \"\",", $"\"sourceCodeFileId\": \"{id}\",");
            File.Delete(path);
            File.WriteAllText(path, filedata);
        }

        /// <summary>
        /// Builds the JSON the agent reads. It holds projectConfig (the source and build paths,
        /// storage name "agent" and scan type "offline_agent"), projectId, projectName, and the
        /// user's scan config as a nested object.
        /// </summary>
        private string ConstructConfig(Dictionary<string, string> configDict)
        {
            Dictionary<string, object> targetDictionary = new Dictionary<string, object>();
            targetDictionary.Add("relativeSourcePath", CodePath);
            targetDictionary.Add("relativeBuildPath", BuildFilePath);
            targetDictionary.Add("sourceStorageName", "agent");
            targetDictionary.Add("scanType", "offline_agent");

            return JsonConvert.SerializeObject(
                new Dictionary<string, object>
                {
                    { "projectConfig", targetDictionary },
                    { "projectId", ProjID },
                    { "projectName", ProjName },
                    { "scanConfig", configDict }
                });
        }

        /// <summary>
        /// Uploads the agent output from the project's work directory. When IsUploadToServer is
        /// set, source_code.zip is uploaded first and its id is written into fileinfo.json before
        /// that file is uploaded, so this order matters. fileinfo.json and preprocess.tar.gz are
        /// then uploaded in every case, and a blank id from any upload throws
        /// E_GUI_UPLOAD_FILE_FAILED.
        /// </summary>
        private async Task<Dictionary<string, string>> UploadInfoAsync()
        {
            string workDir = Xcalagent.GetWorkDirPath(ProjID);
            Dictionary<string, string> files = new Dictionary<string, string>();
            if (IsUploadToServer)
            {
                Log.Logger.Information("New task add: source code upload started");
                var id = string.Empty;
                try
                {
                    id = await XcalscanClient.UploadFile(
                        DBService.Get(DBService.IP_KEY), DBService.Get(DBService.PORT_KEY), DBService.Get(DBService.TOKEN_KEY),
                        Path.Combine(workDir, "source_code.zip"));
                }
                catch (AppException e)
                {
                    Log.Logger.Error("New task add: ended because upload source code failed", e.Message, e.StackTrace);
                    throw e;
                }
                if (string.IsNullOrWhiteSpace(id))
                {
                    string msg = "source code file id should not be null";
                    Log.Logger.Error("New task add: ended because upload source code failed", msg);
                    throw new AppException(AppException.LevelError,
                    500, AppException.ErrorCodeInternalError, "E_GUI_UPLOAD_FILE_FAILED", msg, msg);
                }
                files.Add("source_code.zip", id);
                ModifyFileInfo(Path.Combine(workDir, "fileinfo.json"), id);

            }

            string fileinfo_id = string.Empty;
            string preprocess_id = string.Empty;
            try
            {
                fileinfo_id = await XcalscanClient.UploadFile(
                DBService.Get(DBService.IP_KEY), DBService.Get(DBService.PORT_KEY), DBService.Get(DBService.TOKEN_KEY),
                Path.Combine(workDir, "fileinfo.json"));
                preprocess_id = await XcalscanClient.UploadFile(
                DBService.Get(DBService.IP_KEY), DBService.Get(DBService.PORT_KEY), DBService.Get(DBService.TOKEN_KEY),
                Path.Combine(workDir, "preprocess.tar.gz"));
            }
            catch (AppException e)
            {
                Log.Logger.Warning("New task add: ended because upload preprocess result failed", e.Message, e.StackTrace);
                throw e;
            }
            if (string.IsNullOrWhiteSpace(fileinfo_id) || string.IsNullOrWhiteSpace(preprocess_id))
            {
                string msg = "fileinfo or preprocess id should not be null";
                Log.Logger.Error("New task add: ended because upload project file info and preprocess result failed", msg);
                throw new AppException(AppException.LevelError,
                500, AppException.ErrorCodeInternalError, "E_GUI_UPLOAD_FILE_FAILED", msg, msg);
            }

            // Hides the loader after the uploads; Submit sets the loading text again right after
            // this returns.
            MainScreenViewModel.Current.IsLoadingPopupVisible = false;

            files.Add("fileinfo.json", fileinfo_id);
            files.Add("preprocess.tar.gz", preprocess_id);
            return files;
        }


        /// <summary>
        /// Starts from an empty form and triggers the first fetch of recent configs.
        /// </summary>
        public MainScreenNewTaskViewModel()
        {
            CleanForm();
        }
        /// <summary>
        /// Clears every form field and reloads the recent-config list. Because it is async void,
        /// its callers continue without waiting for the fetch.
        /// </summary>
        private async void CleanForm()
        {
            BuildFilePath = string.Empty;
            ProjName = string.Empty;
            ProjID = string.Empty;
            CodePath = string.Empty;
            IsUploadToServer = false;
            // The default pair also sets Config to null through its setter; two lines below,
            // Config is set to an empty string.
            SelectedRecentConfig = default;
            IsRecentConfigsPlaceholderVisible = true;
            Config = string.Empty;
            // Requests recent configs with the fixed language tag "zh-CN", and the result replaces
            // the whole dictionary.
            RecentConfigsList = await XcalscanClient.GetRecentConfigs(DBService.Get(DBService.IP_KEY), DBService.Get(DBService.PORT_KEY), DBService.Get(DBService.TOKEN_KEY), "zh-CN");

        }
        /// <summary>
        /// Clears the form on demand, the same way it is cleared after a successful submit.
        /// </summary>
        public IReactiveCommand Reset => ReactiveCommand.Create(() =>
        {
            CleanForm();
        });

    }
}

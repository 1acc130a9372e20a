/*
 * Coordinates the main screen after login. CurrentStep picks one of three inner view models held
 * in a static dictionary (0 tasks, 1 new task, 2 settings) and exposes it as
 * CurrentInnerViewModel. A static Current points at the last constructed instance, which lets
 * LoginViewModel and the static UpdateScreenView reach it. The class also owns the visibility and
 * text of the logout, error, info, loading, build-type and delete-task popups. It also invokes
 * build and delete actions that are assigned through internal setters.
 */
using System;
using System.Collections.Generic;
using ReactiveUI;
using Jaldedor.Services;
using Jaldedor.Translation;
using Jaldedor.ViewModels.InnerViewModels;
using Jaldedor.ViewModels.InnerViewModels.MainScreenViewModels;

namespace Jaldedor.ViewModels
{
    public class MainScreenViewModel : ViewModelBase
    {
        /// <summary>
        /// Set by the constructor, so the last instance constructed wins. Static UpdateScreenView
        /// and other view models rely on it being set before use.
        /// </summary>
        public static MainScreenViewModel Current;

        #region Properties

        uint _CurrentStep = 0;

        public uint CurrentStep
        {
            get { return _CurrentStep; }
            // The lines after RaiseAndSetIfChanged run even when the value is unchanged. So
            // assigning the same step still refreshes CurrentInnerViewModel and reloads the tasks
            // list through MainScreenTasksViewModel.Current.
            set
            {
                this.RaiseAndSetIfChanged(ref _CurrentStep, value);
                this.RaisePropertyChanged(nameof(CurrentInnerViewModel));

                MainScreenTasksViewModel.Current.LoadData();
            }
        }

        /// <summary>
        /// Only keys 0, 1 and 2 exist, so any other CurrentStep makes this indexer throw
        /// KeyNotFoundException.
        /// </summary>
        public ViewModelBase CurrentInnerViewModel => InnerViewModels[CurrentStep];

        /// <summary>
        /// Static, so all instances share the same inner view models; LoadData swaps the entry at
        /// key 0.
        /// </summary>
        static Dictionary<uint, ViewModelBase> InnerViewModels = new Dictionary<uint, ViewModelBase>();

        /// <summary>
        /// Shown by LogoutCommand and hidden by CancelCommand or by LogoutYesCommand.
        /// </summary>
        bool _IsLogoutPopupVisible = false;

        public bool IsLogoutPopupVisible
        {
            get { return _IsLogoutPopupVisible; }
            set { this.RaiseAndSetIfChanged(ref _IsLogoutPopupVisible, value); }
        }

        bool _IsErrorPopupVisible = false;

        public bool IsErrorPopupVisible
        {
            get { return _IsErrorPopupVisible; }
            set { this.RaiseAndSetIfChanged(ref _IsErrorPopupVisible, value); }
        }

        string _ErrorPopupText = string.Empty;

        public string ErrorPopupText
        {
            get { return _ErrorPopupText; }
            set { this.RaiseAndSetIfChanged(ref _ErrorPopupText, value); }
        }

        bool _IsInfoPopupVisible = false;

        public bool IsInfoPopupVisible
        {
            get { return _IsInfoPopupVisible; }
            set { this.RaiseAndSetIfChanged(ref _IsInfoPopupVisible, value); }
        }

        string _InfoPopupText = string.Empty;

        public string InfoPopupText
        {
            get { return _InfoPopupText; }
            set { this.RaiseAndSetIfChanged(ref _InfoPopupText, value); }
        }

        bool _IsLoadingPopupVisible = false;

        public bool IsLoadingPopupVisible
        {
            get { return _IsLoadingPopupVisible; }
            set { this.RaiseAndSetIfChanged(ref _IsLoadingPopupVisible, value); }
        }

        string _LoadingPopupText = string.Empty;

        public string LoadingPopupText
        {
            get { return _LoadingPopupText; }
            set { this.RaiseAndSetIfChanged(ref _LoadingPopupText, value); }
        }

        bool _IsBuildTypeChooseOpen = false;

        public bool IsBuildTypeChooseOpen
        {
            get { return _IsBuildTypeChooseOpen; }
            set { this.RaiseAndSetIfChanged(ref _IsBuildTypeChooseOpen, value); }
        }

        bool _IsDeleteTaskOpen = false;

        public bool IsDeleteTaskOpen
        {
            get { return _IsDeleteTaskOpen; }
            set { this.RaiseAndSetIfChanged(ref _IsDeleteTaskOpen, value); }
        }

        /// <summary>
        /// These three actions have internal setters and are invoked directly by the build and
        /// delete commands, so each must be assigned before its command runs.
        /// </summary>
        public Action ActionBuildChooseFolder { get; internal set; }

        public Action ActionBuildChooseFile { get; internal set; }

        public Action DeleteTaskAction { get; internal set; }

        #endregion

        #region Constructor and others

        /// <summary>
        /// Runs once before the type is first used and fills keys 0 to 2, which CurrentStep
        /// indexes.
        /// </summary>
        static MainScreenViewModel()
        {
            InnerViewModels.Clear();

            InnerViewModels.Add(0, new MainScreenTasksViewModel());
            InnerViewModels.Add(1, new MainScreenNewTaskViewModel());
            InnerViewModels.Add(2, new MainScreenSettingsViewModel());
        }

        public MainScreenViewModel()
        {
            Current = this;
        }

        internal void LoadData()
        {
            // A fresh tasks view model, sorted by startTime ascending, replaces the one at key 0
            // after it loads. The settings view model at key 2 is reused and reloaded in place.
            var tasksViewModel = new MainScreenTasksViewModel();
            tasksViewModel.SortString = "startTime,ASC";
            tasksViewModel.LoadData();
            InnerViewModels[0] = tasksViewModel;

            (InnerViewModels[2] as MainScreenSettingsViewModel).LoadData();
        }

        #endregion

        #region Commands

        /// <summary>
        /// These three navigation commands only change CurrentStep; the setter does the switching
        /// and the tasks reload.
        /// </summary>
        public ReactiveUI.IReactiveCommand CreateNewProjectCommand
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(()
                   => CurrentStep = 1);
            }
        }

        public ReactiveUI.IReactiveCommand OpenSettingsCommand
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(()
                   => CurrentStep = 2);
            }
        }

        public ReactiveUI.IReactiveCommand DashboardCommand
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(()
                   => CurrentStep = 0);
            }
        }

        public ReactiveUI.IReactiveCommand LogoutCommand
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(()
                    => IsLogoutPopupVisible = true);
            }
        }

        public ReactiveUI.IReactiveCommand CancelCommand
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(()
                    => IsLogoutPopupVisible = false);
            }
        }

        public ReactiveUI.IReactiveCommand LogoutYesCommand
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(() =>
                {
                    // Logout returns the main window to step 2 and resets the inner view to tasks.
                    // It then hides the popup and clears the stored token by writing an empty
                    // string.
                    MainWindowViewModel.Current.CurrentStep = 2;
                    CurrentStep = 0;
                    IsLogoutPopupVisible = false;

                    DBService.Set(DBService.TOKEN_KEY, string.Empty);
                });
            }
        }

        public ReactiveUI.IReactiveCommand ErrorPopupClose
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(()
                    => IsErrorPopupVisible = false);
            }
        }

        public ReactiveUI.IReactiveCommand InfoPopupClose
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(()
                    => IsInfoPopupVisible = false);
            }
        }

        public ReactiveUI.IReactiveCommand OpenFolderBuildCommand
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(async () =>
                {
                    ActionBuildChooseFolder.Invoke();
                });
            }
        }

        public ReactiveUI.IReactiveCommand OpenFileBuildCommand
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(async () =>
                {
                    ActionBuildChooseFile.Invoke();
                });
            }
        }

        public ReactiveUI.IReactiveCommand CancelPopupBuildCommand
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(async () =>
                {
                    IsBuildTypeChooseOpen = false;
                });
            }
        }

        public ReactiveUI.IReactiveCommand CancelDeleteTask
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(async () =>
                {
                    IsDeleteTaskOpen = false;
                });
            }
        }

        public ReactiveUI.IReactiveCommand DeleteTask
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(async () =>
                {
                    // The popup closes only after DeleteTaskAction returns.
                    DeleteTaskAction.Invoke();
                    IsDeleteTaskOpen = false;
                });
            }
        }

        #endregion

        #region ErrorPopup
        /// <summary>
        /// Static, so any code can report an error on the main screen. It hides the loading popup
        /// on Current, sets the translated text for errorCode and opens the error popup.
        /// </summary>
        public static void UpdateScreenView(string errorCode)
        {
            Current.IsLoadingPopupVisible = false;

            Current.ErrorPopupText = TranslationEngine.Instance[errorCode];
            Current.IsErrorPopupVisible = true;
        }
        #endregion
    }
}

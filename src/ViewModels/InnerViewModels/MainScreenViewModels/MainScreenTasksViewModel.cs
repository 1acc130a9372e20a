using System.Collections.Generic;
using ReactiveUI;
using Serilog;
using Jaldedor.CustomControls;
using Jaldedor.Models;
using Jaldedor.Services;

namespace Jaldedor.ViewModels.InnerViewModels.MainScreenViewModels
{
    /// <summary>
    /// Dashboard: the task list from the server, sorted by start time, with delete.
    /// </summary>
    public class MainScreenTasksViewModel : ViewModelBase
    {
        /// <summary>
        /// The most recently constructed instance; the main screen reloads through it.
        /// </summary>
        public static MainScreenTasksViewModel Current;

        public MainScreenTasksViewModel()
        {
            Current = this;
        }

        #region Properties

        private string _SortString;

        /// <summary>
        /// Passed to the server as is, e.g. "startTime,ASC".
        /// </summary>
        public string SortString
        {
            get => _SortString;
            set
            {
                this.RaiseAndSetIfChanged(ref _SortString, value);
                this.RaisePropertyChanged(nameof(StartTimeSort));
            }
        }

        public StateOfSort StartTimeSort =>
            SortString == "startTime,ASC" ? StateOfSort.Asc :
            SortString == "startTime,DESC" ? StateOfSort.Desc : StateOfSort.None;

        private List<TaskItem> _Tasks = new List<TaskItem>();

        public List<TaskItem> Tasks
        {
            get => _Tasks;
            set
            {
                this.RaiseAndSetIfChanged(ref _Tasks, value);
                this.RaisePropertyChanged(nameof(IsEmpty));
            }
        }

        public bool IsEmpty => Tasks.Count == 0;

        #endregion

        #region Commands

        /// <summary>
        /// Steps the start-time sort: ascending becomes descending, anything else ascending.
        /// </summary>
        public IReactiveCommand SortCommand => ReactiveCommand.Create(() =>
        {
            SortString = StartTimeSort == StateOfSort.Asc ? "startTime,DESC" : "startTime,ASC";
            LoadData();
        });

        /// <summary>
        /// Asks for confirmation through the main screen's delete popup before the project is
        /// deleted on the server.
        /// </summary>
        public IReactiveCommand DeleteCommand => ReactiveCommand.Create<TaskItem>(item =>
        {
            MainScreenViewModel.Current.DeleteTaskAction = async () =>
            {
                try
                {
                    await XcalscanClient.DeleteProject(DBService.Get(DBService.IP_KEY), DBService.Get(DBService.PORT_KEY), DBService.Get(DBService.TOKEN_KEY), item.ProjectUuid);
                    LoadData();
                }
                catch (AppException e)
                {
                    Log.Logger.Error("Delete task: failed", e.Message);
                    MainScreenViewModel.UpdateScreenView(e.unifyErrorCode);
                }
            };
            MainScreenViewModel.Current.IsDeleteTaskOpen = true;
        });

        #endregion

        private int _LoadCount;

        internal async void LoadData()
        {
            int load = ++_LoadCount;
            try
            {
                var tasks = await XcalscanClient.GetTasks(DBService.Get(DBService.IP_KEY), DBService.Get(DBService.PORT_KEY), DBService.Get(DBService.TOKEN_KEY), SortString);
                // Loads overlap; an older answer that comes after a newer one is dropped.
                if (load == _LoadCount)
                {
                    Tasks = tasks;
                }
            }
            catch (AppException e)
            {
                Log.Logger.Error("Load tasks: failed", e.Message);
                MainScreenViewModel.UpdateScreenView(e.unifyErrorCode);
            }
        }
    }
}

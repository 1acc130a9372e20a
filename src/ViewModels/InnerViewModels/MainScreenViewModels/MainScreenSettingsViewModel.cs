/*
 * Backs the server settings screen. The IP and port are typed as text and parsed into an IPAddress
 * and a nullable uint; rejected input clears the field and throws with a message. TestCommand only
 * probes the connection. UpdateCommand probes, then saves the address, clears the token and sends
 * the main window to its login step. LoadData fills both fields from DBService.
 */
using ReactiveUI;
using System;
using System.Linq;
using System.Net;
using System.Reactive;
using Jaldedor.Services;
using Jaldedor.Python;
using Jaldedor.Translation;

namespace Jaldedor.ViewModels.InnerViewModels.MainScreenViewModels
{
    public class MainScreenSettingsViewModel : ViewModelBase
    {
        private IPAddress _ServerSettings_IP;
        public string ServerSettings_IP
        {
            get => _ServerSettings_IP?.ToString();
            set
            {
                if (!string.IsNullOrWhiteSpace(value) && IPAddress.TryParse(value, out IPAddress address))
                {
                    if (value.Count(c => c == '.') == 3)
                    {
                        _ServerSettings_IP = address;
                        this.RaisePropertyChanged();
                    }
                    else
                    {
                        // On rejection the stored address is cleared and the change is raised
                        // before throwing, so the getter returns null afterwards.
                        _ServerSettings_IP = null;
                        this.RaisePropertyChanged();
                        throw new InvalidOperationException("IP Address should look like this - 127.0.0.1");
                    }
                }
                else
                {
                    _ServerSettings_IP = null;
                    this.RaisePropertyChanged();
                    throw new InvalidOperationException("IP Address should look like this - 127.0.0.1");
                }
            }
        }

        private uint? _ServerSettings_Port;
        public string ServerSettings_Port
        {
            get => _ServerSettings_Port == null ? null : _ServerSettings_Port.ToString();
            set
            {
                // Any text that uint.TryParse accepts is stored: "8080" gives 8080, while "",
                // "abc" or "-1" clear the port and throw.
                if ( !string.IsNullOrWhiteSpace(value) && uint.TryParse(value, out uint port))
                {
                    _ServerSettings_Port = port;
                    this.RaisePropertyChanged();
                }
                else
                {
                    _ServerSettings_Port = null;
                    this.RaisePropertyChanged();
                    throw new InvalidOperationException("Must be number");
                }
            }
        }

        public IReactiveCommand BackCommand => ReactiveCommand.Create(() =>
        {
            MainScreenViewModel.Current.CurrentStep = 0;
        });

        public IReactiveCommand TestCommand => ReactiveCommand.Create(async () =>
        {
            MainScreenViewModel.Current.LoadingPopupText = TranslationEngine.Instance["Loading"];
            MainScreenViewModel.Current.IsLoadingPopupVisible = true;
            // Uses the values as currently typed; nothing is saved here.
            if (await XcalscanClient.CheckConnection(ServerSettings_IP, ServerSettings_Port))
            {
                MainScreenViewModel.Current.IsLoadingPopupVisible = false;
                MainScreenViewModel.Current.InfoPopupText = TranslationEngine.Instance["CheckConnectionSuccess"];
                MainScreenViewModel.Current.IsInfoPopupVisible = true;
            }
            else
            {
                MainScreenViewModel.Current.IsLoadingPopupVisible = false;
                MainScreenViewModel.Current.ErrorPopupText = TranslationEngine.Instance["CheckIPAndPort"];
                MainScreenViewModel.Current.IsErrorPopupVisible = true;
            }
        });

        public IReactiveCommand UpdateCommand => ReactiveCommand.Create(async () =>
        {
            MainScreenViewModel.Current.LoadingPopupText = TranslationEngine.Instance["Loading"];
            MainScreenViewModel.Current.IsLoadingPopupVisible = true;
            if (await XcalscanClient.CheckConnection(ServerSettings_IP, ServerSettings_Port))
            {
                // After a good probe the main window moves to the login step and the main screen
                // returns to step 0. The token is cleared so the user must sign in to the new
                // server, then the port and IP are stored.
                MainWindowViewModel.Current.CurrentStep = 2;
                MainScreenViewModel.Current.CurrentStep = 0;
                DBService.Set(DBService.TOKEN_KEY, string.Empty);
                DBService.Set(DBService.PORT_KEY, ServerSettings_Port);
                DBService.Set(DBService.IP_KEY, ServerSettings_IP);
                MainScreenViewModel.Current.IsLoadingPopupVisible = false;
            }
            else
            {
                MainScreenViewModel.Current.IsLoadingPopupVisible = false;
                MainScreenViewModel.Current.ErrorPopupText = TranslationEngine.Instance["CheckIPAndPort"];
                MainScreenViewModel.Current.IsErrorPopupVisible = true;
            }
        });

        /// <summary>
        /// The port is read before the IP. A blank or malformed stored value makes that setter
        /// throw out of this method.
        /// </summary>
        internal void LoadData()
        {
            ServerSettings_Port = DBService.Get(DBService.PORT_KEY);
            ServerSettings_IP = DBService.Get(DBService.IP_KEY);
        }
    }
}

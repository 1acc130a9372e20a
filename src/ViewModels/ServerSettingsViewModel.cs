/*
 * Backs a standalone server-settings screen. The IP and port setters parse and validate typed
 * text. ServerSettingsNextCommand is enabled only when both parsed values exist, and it checks the
 * connection through XcalscanClient. On success the main window moves to step 2 and the IP and
 * port are saved through DBService; on failure a translated error popup opens. A loading popup
 * with translated text is shown during the check.
 */
using System;
using System.Linq;
using System.Net;
using ReactiveUI;
using Jaldedor.Services;
using Jaldedor.Translation;

namespace Jaldedor.ViewModels
{
    class ServerSettingsViewModel : ViewModelBase
    {

        #region Properties

        IPAddress _ServerSettings_IP;

        public string ServerSettings_IP
        {
            get { return _ServerSettings_IP?.ToString(); }
            set
            {
                if (IPAddress.TryParse(value, out var _tmp_IP))
                {
                    if (value.Count(c => c == '.') == 3)
                    {
                        _ServerSettings_IP = _tmp_IP;
                        this.RaisePropertyChanged(nameof(ServerSettings_IP));
                        return;
                    }

                    // Clearing and notifying before the throw disables the next command while the
                    // text is invalid.
                    _ServerSettings_IP = null;
                    this.RaisePropertyChanged(nameof(ServerSettings_IP));

                    throw new InvalidOperationException("IP Address should look like this - 127.0.0.1");
                }

                _ServerSettings_IP = null;
                this.RaisePropertyChanged(nameof(ServerSettings_IP));

                throw new InvalidOperationException("IP Address should look like this - 127.0.0.1");
            }
        }

        /// <summary>
        /// Null means no valid port is held.
        /// </summary>
        uint? _ServerSettings_Port;

        public string ServerSettings_Port
        {
            get { return _ServerSettings_Port?.ToString(); }
            set
            {
                // Null, empty or non-numeric text such as "abc" or "-5" clears the port and
                // throws.
                if (value != null)
                {
                    if (uint.TryParse(value, out var _tmp_Port))
                    {
                        _ServerSettings_Port = _tmp_Port;
                        this.RaisePropertyChanged(nameof(ServerSettings_Port));
                        return;
                    }
                }

                _ServerSettings_Port = null;
                this.RaisePropertyChanged(nameof(ServerSettings_Port));

                throw new InvalidOperationException("Must be number");
            }
        }

        #region ErrorScreen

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

        public ReactiveUI.IReactiveCommand ErrorPopupClose
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(() =>
                    IsErrorPopupVisible = false);
            }
        }

        #endregion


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


        public ReactiveUI.IReactiveCommand ServerSettingsNextCommand
        {
            get
            {
                // Can-execute checks the parsed fields via Sender, so it only turns true after
                // both setters last succeeded.
                return ReactiveUI.ReactiveCommand.Create(async () =>
                {
                    LoadingPopupText = TranslationEngine.Instance["Loading"];
                    IsLoadingPopupVisible = true;

                    if (await XcalscanClient.CheckConnection(ServerSettings_IP, ServerSettings_Port))
                    {
                        MainWindowViewModel.Current.CurrentStep = 2;
                        // The saved strings come from the getters, which format the parsed values,
                        // so a port typed as "0080" is saved as "80".
                        DBService.Set(DBService.PORT_KEY, ServerSettings_Port);
                        DBService.Set(DBService.IP_KEY, ServerSettings_IP);
                        IsLoadingPopupVisible = false;
                    }
                    else
                    {
                        // Nothing is saved on failure, and the main window step is left unchanged.
                        IsLoadingPopupVisible = false;
                        ErrorPopupText = TranslationEngine.Instance["CheckIPAndPort"];
                        IsErrorPopupVisible = true;
                    }
                }, this.WhenAny(x => x.ServerSettings_IP, x => x.ServerSettings_Port, (x1, x2) => x1.Sender._ServerSettings_IP != null && x1.Sender._ServerSettings_Port.HasValue));
            }
        }

        #endregion

    }
}

/*
 * Drives a login screen and its server-settings popup. LoginCommand sends the username and
 * password to XcalscanClient.Login, using the IP and port stored through DBService. On success it
 * stores the token, moves MainWindowViewModel to step 3 and reloads MainScreenViewModel. Failures
 * go through UpdateScreenView, which turns an error code into translated ErrorText. The settings
 * popup is filled from DBService, validates the IP and port as they are typed, and writes them
 * back only after XcalscanClient.CheckConnection succeeds. IsLoading and IsShowingError are shared
 * by both flows, and each command property builds a new command every time it is read.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Avalonia;
using Avalonia.Media;
using ReactiveUI;
using Jaldedor.Services;
using Jaldedor.Translation;

namespace Jaldedor.ViewModels
{
    class LoginViewModel: ViewModelBase
    {

        #region ScreenPlainProperties

        /// <summary>
        /// Starts masked; ChangePasswordCharCommand swaps it with '\0', which a TextBox treats as
        /// no masking.
        /// </summary>
        char _PasswordChar = '•';

        public char PasswordChar
        {
            get { return _PasswordChar; }
            set { this.RaiseAndSetIfChanged(ref _PasswordChar, value); }
        }

        public ReactiveUI.IReactiveCommand ChangePasswordCharCommand
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(() =>
                {
                    if (PasswordChar == '•')
                        PasswordChar = '\0';
                    else
                        PasswordChar = '•';
                });
            }
        }

        /// <summary>
        /// Saved under REMEMBERME_KEY as "True" or "False" by bool.ToString, but only once a login
        /// succeeds.
        /// </summary>
        bool _IsRememberMe = true;

        public bool IsRememberMe
        {
            get { return _IsRememberMe; }
            set { this.RaiseAndSetIfChanged(ref _IsRememberMe, value); }
        }

        #endregion


        #region CommonScreenProperties

        bool _IsLoading = false;

        public bool IsLoading
        {
            get { return _IsLoading; }
            set { this.RaiseAndSetIfChanged(ref _IsLoading, value); }
        }

        bool _IsShowingError = false;

        public bool IsShowingError
        {
            get { return _IsShowingError; }
            set { this.RaiseAndSetIfChanged(ref _IsShowingError, value); }
        }

        #endregion

        #region LoginScreen

        #region Properties

        string _Login_Username;

        public string Login_Username
        {
            get { return _Login_Username; }
            set { this.RaiseAndSetIfChanged(ref _Login_Username, value); }
        }

        string _Login_Password;

        public string Login_Password
        {
            get { return _Login_Password; }
            set { this.RaiseAndSetIfChanged(ref _Login_Password, value); }
        }

        #endregion

        #region Commands

        public ReactiveUI.IReactiveCommand LoginCommand
        {
            get
            {
                // Enabled only while both username and password contain non-whitespace text, per
                // the WhenAny condition at the end.
                return ReactiveUI.ReactiveCommand.Create(async () =>
                {
                    IsLoading = true;

                    var token = string.Empty;

                    try
                    {
                        try
                        {
                            // The server address comes from DBService, not from the popup fields,
                            // so values typed in the popup have no effect until
                            // ServerSettingsNextCommand has saved them.
                            token = await XcalscanClient.Login(DBService.Get(DBService.IP_KEY), DBService.Get(DBService.PORT_KEY), Login_Username, Login_Password);
                        }
                        catch (AppException ex)
                        {
                            // Logged here and rethrown so that the outer catch shows the error on
                            // screen.
                            Serilog.Log.Logger.Error("Login: failed", ex.Message, ex.StackTrace);
                            throw ex;
                        }

                        // A whitespace-only token is treated like a failed login: it becomes an
                        // AppException with code E_GUI_LOGIN_FAILED, which the outer catch
                        // translates for display.
                        if (string.IsNullOrWhiteSpace(token))
                        {
                            string errorText = "token should not be null";

                            Serilog.Log.Logger.Error("Login: failed", errorText);

                            throw new AppException(
                                AppException.LevelError,
                                500,
                                AppException.ErrorCodeInternalError,
                                "E_GUI_LOGIN_FAILED",
                                errorText,
                                errorText);
                        }

                        // Persisted only after a usable token is in hand, so a failed attempt
                        // leaves the stored token and remember-me value unchanged.
                        DBService.Set(DBService.REMEMBERME_KEY, IsRememberMe.ToString());
                        DBService.Set(DBService.TOKEN_KEY, token);

                        // Order matters here. The main screen is reset and shown, and LoadData
                        // rebuilds its tasks and settings data. Setting CurrentStep to 0 then
                        // re-raises CurrentInnerViewModel and reloads tasks, even if the step was
                        // already 0.
                        MainWindowViewModel.Current.ClearMainScreenModel();
                        MainWindowViewModel.Current.CurrentStep = 3;
                        MainScreenViewModel.Current.LoadData();
                        MainScreenViewModel.Current.CurrentStep = 0;

                        // Clearing the credentials also disables LoginCommand until new ones are
                        // typed.
                        Login_Username = string.Empty;
                        Login_Password = string.Empty;

                        IsLoading = false;
                    }
                    catch (AppException ex)
                    {
                        // UpdateScreenView also resets IsLoading, so loading stops on every error
                        // path.
                        UpdateScreenView(ex.unifyErrorCode);
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is logged and shown with the generic
                        // E_GUI_UNKNOWN_ERROR text.
                        Serilog.Log.Logger.Error("Login: failed, because unknown erorr occurs, please contact Jaldedor support", ex.Message, ex.StackTrace);
                        UpdateScreenView("E_GUI_UNKNOWN_ERROR");
                    }
                }, this.WhenAny(x => x.Login_Username, x => x.Login_Password, (x1, x2) => !string.IsNullOrWhiteSpace(x1.Value) && !string.IsNullOrWhiteSpace(x2.Value)));
            }
        }

        public ReactiveUI.IReactiveCommand SwitchLangCommand
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(() =>
                {
                    // The font is switched together with the language so that Chinese glyphs
                    // render; any language other than English gets the Chinese font.
                    TranslationEngine.Instance.SwitchLanguage();
                    if (TranslationEngine.Instance.CurrentLanguage == Language.English)
                    {
                        Application.Current.Resources["MainFont"] = new FontFamily("resm:Jaldedor.Assets.Fonts.Barlow-*.ttf?assembly=Jaldedor#Barlow");
                    }
                    else
                    {
                        Application.Current.Resources["MainFont"] = new FontFamily("resm:Jaldedor.Assets.Fonts.Chinese.ttf?assembly=Jaldedor#ZCOOL XiaoWei");
                    }

                    // The language is stored as its integer enum value, so it round-trips through
                    // DBService's string store.
                    DBService.Set(DBService.LANG_KEY, ((int)TranslationEngine.Instance.CurrentLanguage).ToString());
                });
            }
        }

        public ReactiveUI.IReactiveCommand CloseErrorCommand
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(() =>
                {
                    IsShowingError = false;
                });
            }
        }

        #endregion

        #endregion

        #region LoginServerSettings

        #region Properties

        bool _IsShowingServerSettings = false;

        public bool IsShowingServerSettings
        {
            get { return _IsShowingServerSettings; }
            set { this.RaiseAndSetIfChanged(ref _IsShowingServerSettings, value); }
        }

        #endregion

        #region Commands

        public ReactiveUI.IReactiveCommand GoToServerSettingsCommand
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(() =>
                {
                    // The popup starts from the stored values, passed through the validating
                    // setters below. A stored port or IP that is missing or invalid makes a setter
                    // throw here, before the popup opens.
                    ServerSettings_Port = DBService.Get(DBService.PORT_KEY);
                    ServerSettings_IP = DBService.Get(DBService.IP_KEY);
                    IsShowingServerSettings = true;
                });
            }
        }

        public ReactiveUI.IReactiveCommand CancelServerSettingsPopup
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(() =>
                {
                    // Closes without saving; any typed values stay only in this view model.
                    IsShowingServerSettings = false;
                });
            }
        }

        #endregion

        #endregion

        #region ServerSettings

        #region ErrorScreen

        #region Properties

        /// <summary>
        /// Shared by login errors and server-settings errors; it is shown while IsShowingError is
        /// true.
        /// </summary>
        string _ErrorText;

        public string ErrorText
        {
            get { return _ErrorText; }
            set { this.RaiseAndSetIfChanged(ref _ErrorText, value); }
        }

        #endregion

        #endregion


        #region Settings_Server

        #region Properties

        /// <summary>
        /// Holds the parsed address; null means the text last entered was rejected, which disables
        /// ServerSettingsNextCommand.
        /// </summary>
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

                    // The field is cleared and the change is notified before throwing, so the
                    // command's can-execute sees the invalid state even though the setter fails.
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
                if (value != null)
                {
                    // uint.TryParse rejects text like "-1", "80a" or an empty string; each of
                    // these falls through to clearing the port and throwing. A parsed value is
                    // re-formatted by the getter, so "0080" reads back as "80".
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

        #endregion

        #region Commands

        public ReactiveUI.IReactiveCommand ServerSettingsNextCommand
        {
            get
            {
                // Can-execute reads the parsed backing fields through Sender, not the string
                // values, so it is true only when both setters last succeeded.
                return ReactiveUI.ReactiveCommand.Create(async () =>
                {
                    IsLoading = true;

                    // On success the popup closes and the values are saved for LoginCommand to
                    // use. On failure nothing is saved and a translated CheckIPAndPort message is
                    // shown.
                    if (await XcalscanClient.CheckConnection(ServerSettings_IP, ServerSettings_Port))
                    {
                        IsShowingServerSettings = false;
                        DBService.Set(DBService.PORT_KEY, ServerSettings_Port);
                        DBService.Set(DBService.IP_KEY, ServerSettings_IP);
                        IsLoading = false;
                    }
                    else
                    {
                        IsLoading = false;

                        ErrorText = TranslationEngine.Instance["CheckIPAndPort"];
                        IsShowingError = true;
                    }
                }, this.WhenAny(x => x.ServerSettings_IP, x => x.ServerSettings_Port, (x1, x2) => x1.Sender._ServerSettings_IP != null && x1.Sender._ServerSettings_Port.HasValue));
            }
        }

        #endregion

        #endregion

        #endregion

        /// <summary>
        /// Used by LoginCommand's error paths: it stops loading, looks up the error code through
        /// TranslationEngine and shows the text in the error popup.
        /// </summary>
        public void UpdateScreenView(string errorCode)
        {
            IsLoading = false;

            ErrorText = TranslationEngine.Instance[errorCode];
            IsShowingError = true;
        }
    }
}

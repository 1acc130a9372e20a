/*
 * These headless Avalonia tests drive the setup wizard's view models and main window against a
 * shared key-value store. They check address validation, login, language switching and the server
 * popup on the login page. Each test calls FreshStore and then seeds keys such as the license,
 * address or port, which decides the step where MainWindowViewModel opens. Commands are fired with
 * Run and checked with CanRun, and asynchronous results are awaited with Until. FreePort gives a
 * port where the check fails, while ServerPort answers the login.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using Jaldedor.Services;
using Jaldedor.Translation;
using Jaldedor.ViewModels;
using Xunit;
using static Jaldedor.Tests.TestEnv;

namespace Jaldedor.Tests
{
    public class WizardTests
    {
        [AvaloniaFact]
        public void Server_step_validates_checks_the_server_and_stores_the_address()
        {
            FreshStore();
            // With the license stored and no address, the window opens at step 1, the server step.
            DBService.Set(DBService.LICENSE_KEY, "true");
            var window = new MainWindowViewModel();
            var settings = (ServerSettingsViewModel)window.ServerSettingsViewModel;
            Assert.Equal(1u, window.CurrentStep);

            var next = settings.ServerSettingsNextCommand;
            // Malformed values make the setters throw, so no address is accepted and the next
            // command stays disabled.
            Assert.Throws<InvalidOperationException>(() => settings.ServerSettings_IP = "1.2.3");
            Assert.Throws<InvalidOperationException>(() => settings.ServerSettings_IP = "abc");
            Assert.Throws<InvalidOperationException>(() => settings.ServerSettings_Port = "80a");
            Assert.False(CanRun(next));

            settings.ServerSettings_IP = "127.0.0.1";
            // A free port passes validation but fails the server check, so the popup shows, the
            // step stays 1 and nothing is stored.
            settings.ServerSettings_Port = FreePort();
            Assert.True(CanRun(next));
            Run(next);
            Until(() => settings.IsErrorPopupVisible);
            Assert.Equal(TranslationEngine.Instance["CheckIPAndPort"], settings.ErrorPopupText);
            Assert.Equal(1u, window.CurrentStep);
            Assert.Null(DBService.Get(DBService.IP_KEY));

            // With the answering port the check succeeds. The step change and the stored address
            // are awaited separately because either may land first.
            settings.ServerSettings_Port = ServerPort;
            Run(next);
            Until(() => window.CurrentStep == 2);
            Until(() => DBService.Get(DBService.IP_KEY) == "127.0.0.1");
            Assert.Equal(ServerPort, DBService.Get(DBService.PORT_KEY));
        }

        [AvaloniaFact]
        public void Address_error_tip_shows_the_setters_message()
        {
            FreshStore();
            DBService.Set(DBService.LICENSE_KEY, "true");
            // The real window is shown so the tooltip on the address box can be read.
            var window = new Views.MainWindow { DataContext = new MainWindowViewModel() };
            window.Show();
            Settle();
            // The address box is the TextBox whose watermark is the sample address.
            var ip = window.GetVisualDescendants().OfType<TextBox>().First(t => t.Watermark == "127.0.0.1");
            ip.Text = "1.2";
            Settle();
            // The error mark is a Canvas inside the box that carries a tip. Opening it and
            // settling builds the tip, whose only text must be the setter's exception message.
            var mark = ip.GetVisualDescendants().OfType<Canvas>().First(c => ToolTip.GetTip(c) != null);
            ToolTip.SetIsOpen(mark, true);
            Settle();
            var tip = ((Control)ToolTip.GetTip(mark)).GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);
            Assert.Equal(new[] { "IP Address should look like this - 127.0.0.1" }, tip);
            window.Close();
        }

        [AvaloniaFact]
        public void Login_refuses_a_wrong_password_and_stores_the_token_of_a_right_one()
        {
            FreshStore();
            DBService.Set(DBService.LICENSE_KEY, "true");
            // A stored address and port move the window straight to step 2, the login.
            DBService.Set(DBService.IP_KEY, "127.0.0.1");
            DBService.Set(DBService.PORT_KEY, ServerPort);
            var window = new MainWindowViewModel();
            var login = (LoginViewModel)window.LoginViewModel;
            Assert.Equal(2u, window.CurrentStep);

            var command = login.LoginCommand;
            login.Login_Username = "admin";
            // A whitespace-only password keeps the login command disabled.
            login.Login_Password = " ";
            Assert.False(CanRun(command));

            login.Login_Password = "wrong";
            Run(command);
            Until(() => login.IsShowingError);
            Assert.Equal(TranslationEngine.Instance["E_GUI_LOGIN_FAILED"], login.ErrorText);
            // A failed login leaves the typed password in place so it can be corrected.
            Assert.Equal("wrong", login.Login_Password);
            Run(login.CloseErrorCommand);
            Assert.False(login.IsShowingError);

            // Remember-me is stored as the string "False". A new view model built from the stored
            // token opens at step 3.
            login.IsRememberMe = false;
            login.Login_Password = "secret";
            Run(command);
            Until(() => window.CurrentStep == 3);
            Assert.False(string.IsNullOrWhiteSpace(DBService.Get(DBService.TOKEN_KEY)));
            Assert.Equal("False", DBService.Get(DBService.REMEMBERME_KEY));
            Assert.Equal(3u, new MainWindowViewModel().CurrentStep);
        }

        [AvaloniaFact]
        public void Login_shows_an_unreachable_server_and_an_empty_token()
        {
            // A free port gives the unreachable-server error rather than a failed login.
            FreshStore();
            DBService.Set(DBService.IP_KEY, "127.0.0.1");
            DBService.Set(DBService.PORT_KEY, FreePort());
            var login = (LoginViewModel)new MainWindowViewModel().LoginViewModel;
            login.Login_Username = "admin";
            login.Login_Password = "secret";
            Run(login.LoginCommand);
            Until(() => login.IsShowingError);
            Assert.Equal(TranslationEngine.Instance["E_GUI_SERVER_UNREACHABLE"], login.ErrorText);

            // A server that answers the login without a token.
            login.IsShowingError = false;
            // This listener answers with an empty JSON object. That counts as a failed login, not
            // an unreachable server, and stores no token. The wait stays inside the using block so
            // the listener lives until the error shows.
            using (var server = new System.Net.HttpListener())
            {
                string port = FreePort();
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                server.Start();
                // Only one context is awaited, so only the first request gets an answer.
                server.GetContextAsync().ContinueWith(t =>
                {
                    var body = System.Text.Encoding.UTF8.GetBytes("{}");
                    t.Result.Response.OutputStream.Write(body, 0, body.Length);
                    t.Result.Response.Close();
                });
                DBService.Set(DBService.PORT_KEY, port);
                Run(login.LoginCommand);
                Until(() => login.IsShowingError);
            }
            Assert.Equal(TranslationEngine.Instance["E_GUI_LOGIN_FAILED"], login.ErrorText);
            Assert.Null(DBService.Get(DBService.TOKEN_KEY));
        }

        [AvaloniaFact]
        public void Language_button_switches_the_texts_and_stores_the_choice()
        {
            FreshStore();
            // Starting from English makes one press switch to Chinese, stored as "1", and the
            // second press switch back, stored as "0". The MainFont resource changes with the
            // language.
            TranslationEngine.Instance.SetLanguage(Language.English);
            var login = (LoginViewModel)new MainWindowViewModel().LoginViewModel;
            var font = Application.Current.Resources["MainFont"];

            Run(login.SwitchLangCommand);
            Assert.Equal(Language.Chinese, TranslationEngine.Instance.CurrentLanguage);
            Assert.Equal("1", DBService.Get(DBService.LANG_KEY));
            Assert.NotEqual(font, Application.Current.Resources["MainFont"]);

            Run(login.SwitchLangCommand);
            Assert.Equal(Language.English, TranslationEngine.Instance.CurrentLanguage);
            Assert.Equal("0", DBService.Get(DBService.LANG_KEY));
        }

        [AvaloniaFact]
        public void Server_popup_on_the_login_page_opens_filled_and_saves_only_a_server_that_answers()
        {
            FreshStore();
            DBService.Set(DBService.IP_KEY, "127.0.0.1");
            DBService.Set(DBService.PORT_KEY, ServerPort);
            var login = (LoginViewModel)new MainWindowViewModel().LoginViewModel;
            // The popup opens filled with the stored port.
            Run(login.GoToServerSettingsCommand);
            Assert.True(login.IsShowingServerSettings);
            Assert.Equal(ServerPort, login.ServerSettings_Port);

            // A failing check shows the error and leaves the stored port unchanged. Cancelling
            // then closes the popup.
            login.ServerSettings_Port = FreePort();
            Run(login.ServerSettingsNextCommand);
            Until(() => login.IsShowingError);
            Assert.Equal(ServerPort, DBService.Get(DBService.PORT_KEY));
            Run(login.CancelServerSettingsPopup);
            Assert.False(login.IsShowingServerSettings);

            // The stored port is first set to "1", so the final assertion proves that a successful
            // check saved the new port.
            DBService.Set(DBService.PORT_KEY, "1");
            Run(login.GoToServerSettingsCommand);
            login.ServerSettings_Port = ServerPort;
            Run(login.ServerSettingsNextCommand);
            Until(() => !login.IsShowingServerSettings);
            Assert.Equal(ServerPort, DBService.Get(DBService.PORT_KEY));
        }
    }
}

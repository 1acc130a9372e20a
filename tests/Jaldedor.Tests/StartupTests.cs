/*
 * Checks start-up routing from the stored settings, the licence step, early logging, the settings
 * store and the language switch, each on a fresh store where it needs one.
 */
using System;
using System.IO;
using Avalonia.Headless.XUnit;
using Jaldedor.Services;
using Jaldedor.Translation;
using Jaldedor.ViewModels;
using Serilog;
using Xunit;
using static Jaldedor.Tests.TestEnv;

namespace Jaldedor.Tests
{
    public class StartupTests
    {
        [AvaloniaFact]
        public void Start_routes_from_the_store_and_the_licence_step_moves_on()
        {
            FreshStore();
            var window = new MainWindowViewModel();
            var licence = (LicenseAgreementViewModel)window.LicenseAgreementViewModel;
            Assert.Equal(0u, window.CurrentStep);
            Assert.Contains("license agreement", licence.LicenseAgreementHtml);
            Assert.DoesNotContain("<", licence.LicenseAgreementHtml);

            var agree = licence.IAgreeCommand;
            // Agree stays disabled until the box is ticked.
            Assert.False(CanRun(agree));
            licence.IsUserAgree = true;
            Assert.True(CanRun(agree));
            Run(agree);
            Assert.Equal(1u, window.CurrentStep);

            // A new start reads the same store from disk.
            DBService.Init();
            Assert.Equal("true", DBService.Get(DBService.LICENSE_KEY));
            // Routing needs the licence, the IP and the port before it reaches login (2); while
            // any of them is missing, the window stays at server settings (1).
            Assert.Equal(1u, new MainWindowViewModel().CurrentStep);
            DBService.Set(DBService.IP_KEY, "127.0.0.1");
            Assert.Equal(1u, new MainWindowViewModel().CurrentStep);
            DBService.Set(DBService.PORT_KEY, ServerPort);
            Assert.Equal(2u, new MainWindowViewModel().CurrentStep);
        }

        [AvaloniaFact]
        public void First_events_are_logged_before_any_folder_exists()
        {
            string config = Path.Combine(Directory.CreateTempSubdirectory("jaldedor-").FullName, "config");
            // This folder does not exist yet, so the log line appears only if the logger reads
            // XDG_CONFIG_HOME when it writes and creates the folders.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Log.Logger.Information("Start of app");
            Assert.Contains("Start of app", File.ReadAllText(Path.Combine(config, "Jaldedor", "Xcalscan", "log.txt")));
        }

        [AvaloniaFact]
        public void Store_keeps_values_across_Init_and_knows_no_unset_key()
        {
            FreshStore();
            // An unset key reads as null, unlike a cleared token, which the other tests see as an
            // empty string.
            Assert.Null(DBService.Get(DBService.TOKEN_KEY));
            DBService.Set(DBService.TOKEN_KEY, "abc");
            // The later Set replaces the earlier one, and the result survives Init.
            DBService.Set(DBService.TOKEN_KEY, "def");
            DBService.Init();
            Assert.Equal("def", DBService.Get(DBService.TOKEN_KEY));
        }

        [AvaloniaFact]
        public void Translation_switches_language_and_falls_back_to_the_key()
        {
            var engine = TranslationEngine.Instance;
            // The engine is a shared singleton, so the test sets the language first and ends back
            // on English for the tests after it.
            engine.SetLanguage(Language.English);
            Assert.Equal("Loading...", engine["Loading"]);
            Assert.Equal("NoSuchKey", engine["NoSuchKey"]);
            engine.SwitchLanguage();
            Assert.Equal(Language.Chinese, engine.CurrentLanguage);
            Assert.Equal("加载中...", engine["Loading"]);
            engine.SwitchLanguage();
            Assert.Equal(Language.English, engine.CurrentLanguage);
        }
    }
}

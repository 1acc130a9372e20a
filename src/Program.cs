using Avalonia;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using System;
using Avalonia.Logging.Serilog;
using Serilog;
using Jaldedor.Python;
using System.Net.Http;
using Newtonsoft.Json;
using System.Security;
using Jaldedor.Models;
using Jaldedor.Services;
using Jaldedor.Translation;
using System.Resources;
using Avalonia.Logging;
using Avalonia.Markup.Xaml;

namespace Jaldedor
{
    class Program
    {
        // Initialization code. Don't use any Avalonia, third-party APIs or any
        // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
        // yet and stuff might break.
        public static void Main(string[] args) => BuildAvaloniaApp()
            .Start(AppMain, args);

        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToDebug(logEventLevel:LogEventLevel.Warning)
                .UseReactiveUI();

        // Your application's entry point. Here you can initialize your MVVM framework, DI
        // container, etc.
        private static void AppMain(Avalonia.Application app, string[] args)
        {
            Log.Logger.Information("Start of app");
            // DBService must be initialised before any Get or Set that follows.
            DBService.Init();
            Log.Logger.Information("DBService init done");
            String langDB = DBService.Get(DBService.LANG_KEY);
            if(!String.IsNullOrWhiteSpace(langDB)){ 
                // Any stored number other than English selects Chinese, and a non-numeric value makes
                // int.Parse throw at startup.
                TranslationEngine.Instance.SetLanguage(int.Parse(langDB) == (int)Translation.Language.English? Translation.Language.English : Translation.Language.Chinese);
            } 
            else {
                // With no saved language, English is stored and the engine's current language is left
                // unchanged.
                DBService.Set(DBService.LANG_KEY, ((int)Translation.Language.English).ToString());
            }

            // Replaces the MainFont resource from App.xaml so the font matches the active
            // language.
            if(TranslationEngine.Instance.CurrentLanguage == Language.English) {
                Avalonia.Application.Current.Resources["MainFont"] = new Avalonia.Media.FontFamily("resm:Jaldedor.Assets.Fonts.Barlow-*.ttf?assembly=Jaldedor#Barlow");
            }
            else {
                Avalonia.Application.Current.Resources["MainFont"] = new Avalonia.Media.FontFamily("resm:Jaldedor.Assets.Fonts.Chinese.ttf?assembly=Jaldedor#ZCOOL XiaoWei");
            }
            Log.Logger.Information("Translation engine run done");
            //methodCalls needs to run on background thread
            System.Threading.Tasks.Task.Run(()=>{
                Log.Logger.Information("Starting setup Python");
                Installer.SetupPython(false);
                Log.Logger.Information("Setup of Python done");
                Log.Logger.Information("Starting setup Xcalagent");
                Jaldedor.Python.Xcalagent.SetupXcalagent(false);
                Log.Logger.Information("Setup of Xcalagnet done");
            });
            //methodCalls run on main thread
            Log.Logger.Information("Loading MainWindow");
            var mainWindow = new Views.MainWindow();
            mainWindow.DataContext = new ViewModels.MainWindowViewModel();
            // Blocks until the main window closes, so the code below runs on exit.
            app.Run(mainWindow);

            Log.Logger.Information("Closing app");

            // remove token if not remember
            String remember = DBService.Get(DBService.REMEMBERME_KEY);
            // The token is cleared only when the flag is stored and reads false, while a value
            // other than true or false makes bool.Parse throw.
            if(!String.IsNullOrWhiteSpace(remember) && !bool.Parse(remember)) {
                DBService.Set(DBService.TOKEN_KEY, String.Empty);
            }

            Log.Logger.Information("App closed");
        }
    }
}

using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using System;
using Avalonia.Logging.Serilog;
using Serilog;
using System.IO;
using Serilog.Events;
using Formatting=Newtonsoft.Json.Formatting;

namespace Jaldedor
{
    /// <summary>
    /// Interaction logic for App
    /// </summary>
    public class App:Application
    {
        public override void Initialize()
        {
            // Logging is configured before the XAML load, so anything logged while loading already
            // goes to the file.
            InitializeLogging();
            AvaloniaXamlLoader.Load(this);
        }

        private void InitializeLogging()
        {
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.FileSink()
                .CreateLogger();
            
            // Routes Avalonia's own log events into the same Serilog logger.
            SerilogLogger.Initialize(Log.Logger);
        }
    }

    public class FileSink : Serilog.Core.ILogEventSink
    {
        readonly IFormatProvider _formatProvider;

        public FileSink(IFormatProvider formatProvider) {
            _formatProvider = formatProvider;
        }

        static readonly object _Lock = new object();

        static string LogDirPath
        {
            get {
                // Created when missing, because File.AppendAllText creates the file but not its
                // directory, and the first events are logged before DBService.Init.
                return Directory.CreateDirectory(Services.DBService.DataDirPath).FullName;
            }
        }
        /// <summary>
        /// Reopens and appends to log.txt for every event, writing one line per event with a local
        /// timestamp in front.
        /// </summary>
        public void Emit(LogEvent logEvent)
        {
            // Render the message
            var renderedMessage = logEvent.RenderMessage(_formatProvider);
            // Add timestamp and exception to message.
            var finalMessage =  DateTimeOffset.Now.ToString() + " " + 
                                renderedMessage +  logEvent.Exception?.ToString();
            // Write to file, one event at a time, as the setup task logs beside the UI thread
            lock (_Lock)
            {
                File.AppendAllText(Path.Combine(LogDirPath, "log.txt"), finalMessage + Environment.NewLine);
            }
        }
    }

    public static class FileSinkExtension
    {
        public static LoggerConfiguration FileSink(this Serilog.Configuration.LoggerSinkConfiguration loggerConfiguration, IFormatProvider? formatProvider = null)
        {
            // The format provider may be null and is passed unchanged to RenderMessage.
            return loggerConfiguration.Sink(new FileSink(formatProvider));
        }
    }

}

// Stand-in for the Avalonia.Logging.Serilog package of Avalonia 0.9, which is not served for any
// version: only the members that Program.cs and App.xaml.cs call, handing on to Avalonia 11's own
// logging API (Logger.Sink, LogToTrace).
using Avalonia.Logging;
using Serilog;

namespace Avalonia.Logging.Serilog
{
    public static class SerilogLogger
    {
        /// <summary>
        /// Routes Avalonia's log events into the given Serilog logger.
        /// </summary>
        public static void Initialize(ILogger output)
        {
            Logger.Sink = new SerilogSink(output, Logger.Sink);
        }

        private class SerilogSink : ILogSink
        {
            readonly ILogger _output;
            readonly ILogSink _previous;

            public SerilogSink(ILogger output, ILogSink previous)
            {
                _output = output;
                _previous = previous;
            }

            // The level chosen with LogToDebug stays the threshold.
            public bool IsEnabled(LogEventLevel level, string area) =>
                _previous?.IsEnabled(level, area) ?? level >= LogEventLevel.Warning;

            public void Log(LogEventLevel level, string area, object source, string messageTemplate) =>
                Log(level, area, source, messageTemplate, new object[0]);

            public void Log(LogEventLevel level, string area, object source, string messageTemplate, params object[] propertyValues)
            {
                _output.Write((global::Serilog.Events.LogEventLevel)level, "[" + area + "] " + messageTemplate, propertyValues);
            }
        }
    }

    public static class LoggingExtensions
    {
        public static AppBuilder LogToDebug(this AppBuilder builder, LogEventLevel logEventLevel = LogEventLevel.Warning) =>
            builder.LogToTrace(logEventLevel);
    }
}

using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Serilog;

namespace Jaldedor.Python
{
    /// <summary>
    /// Finds the Python 3 interpreter that the preprocessing agent runs on.
    /// </summary>
    public static class Installer
    {
        public static string PythonPath { get; private set; }

        /// <summary>
        /// Looks for python3 on PATH and keeps its path; a found path is kept unless force asks for
        /// a new look.
        /// </summary>
        public static void SetupPython(bool force)
        {
            if (!force && PythonPath != null)
            {
                return;
            }
            string[] names = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? new[] { "python3.exe", "python.exe" }
                : new[] { "python3" };
            PythonPath = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .SelectMany(dir => names.Select(name => Path.Combine(dir, name)))
                .FirstOrDefault(File.Exists);
            Log.Logger.Information("Python: " + (PythonPath ?? "not found"));
        }
    }
}

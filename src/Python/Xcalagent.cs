using System;
using System.Diagnostics;
using System.IO;
using Serilog;
using Jaldedor.Services;

namespace Jaldedor.Python
{
    /// <summary>
    /// The preprocessing agent: shipped beside the program as xcalagent.py, run from the app's data
    /// folder, where it leaves each project's outputs in workdir/projId.
    /// </summary>
    public static class Xcalagent
    {
        private static string AgentDirPath => Path.Combine(DBService.DataDirPath, "xcalagent");

        private static string AgentPath => Path.Combine(AgentDirPath, "xcalagent.py");

        /// <summary>
        /// Copies the agent into the app's data folder unless it is there already; force takes a
        /// fresh copy.
        /// </summary>
        public static void SetupXcalagent(bool force)
        {
            if (!force && File.Exists(AgentPath))
            {
                return;
            }
            Directory.CreateDirectory(AgentDirPath);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "xcalagent.py"), AgentPath, true);
        }

        public static string GetWorkDirPath(string projId) => Path.Combine(AgentDirPath, "workdir", projId);

        /// <summary>
        /// Runs the agent with the given arguments and waits for it to end; a failed run raises
        /// E_GUI_PREPROCESS_FAILED.
        /// </summary>
        public static void RunAgent(string args)
        {
            Installer.SetupPython(false);
            SetupXcalagent(false);
            var startInfo = new ProcessStartInfo(Installer.PythonPath, $"\"{AgentPath}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Log.Logger.Information("Xcalagent: " + output + error.Result);
                if (process.ExitCode != 0)
                {
                    string msg = $"xcalagent ended with exit code {process.ExitCode}: {error.Result}";
                    throw new AppException(AppException.LevelError, 500, AppException.ErrorCodeInternalError, "E_GUI_PREPROCESS_FAILED", msg, msg);
                }
            }
        }
    }
}

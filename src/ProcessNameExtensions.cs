using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LockedFiles
{
    static class ProcessNameExtensions
    {
        /// <summary>
        /// Tries, in order, the main window title, then the first module's version info, then the
        /// process name. Each step is reached only if earlier ones gave null.
        /// </summary>
        public static string GetFriendlyName(this Process process)
        {
            // Try to get friendly name from Main Window's Title property
            string friendlyName = null;
            if (friendlyName == null)
            {
                try
                {
                    // Reading the window title can throw, for example after the process exits. Any
                    // failure falls through to the next step.
                    if (!string.IsNullOrEmpty(process.MainWindowTitle))
                        friendlyName = process.MainWindowTitle;
                }
                catch { }
            }

            // If the previous step fails (Process is without a main window),
            // then try to get friendly name from FileInfo of executable file
            if (friendlyName == null)
            {
                try
                {
                    // The first module is the executable. Enumerating modules can throw for
                    // processes this one cannot inspect.
                    ProcessModule module = process.Modules.Cast<ProcessModule>().First();
                    // Falls back to the file name without extension when InternalName is null.
                    friendlyName = module.FileVersionInfo.InternalName ?? Path.GetFileNameWithoutExtension(module.FileVersionInfo.FileName);
                }
                catch { }
            }

            if (friendlyName == null)
            {
                try
                {
                    // Throws once the process has exited, if its name was not read before.
                    friendlyName = process.ProcessName;
                }
                catch { }
            }

            // If all fail
            friendlyName = friendlyName ?? "(Unknown process)";

            return friendlyName;
        }

    }
}

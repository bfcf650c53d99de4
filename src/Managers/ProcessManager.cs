using System.Diagnostics;
using System.IO;

namespace DalvaTor.Managers
{
    public class ProcessManager
    {
        /// <summary>
        /// Starts fileName, a bare name resolved inside workingDirectory, with the arguments given:
        /// elevated (verb runas) when runAsAdmin, and waits for it to exit when waitForExit.
        /// </summary>
        public void RunCommand(string fileName, string arguments, bool runAsAdmin, bool waitForExit, string workingDirectory)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(workingDirectory, fileName), arguments)
            {
                WorkingDirectory = workingDirectory,
                // The runas verb needs the shell to start the process.
                UseShellExecute = true,
                Verb = runAsAdmin ? "runas" : string.Empty,
            };

            using (Process process = Process.Start(startInfo))
            {
                if (waitForExit)
                    process?.WaitForExit();
            }
        }
    }
}

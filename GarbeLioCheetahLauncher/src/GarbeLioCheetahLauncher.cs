/*
 * Finds luanti.exe under engine\bin beside the launcher and starts it with a fixed game id. A
 * missing file or any start failure shows an error dialog and returns exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

class GarbeLioCheetahLauncher
{
    [STAThread]
    static int Main()
    {
        try
        {
            // The lookup uses the launcher's own folder, so it works from any current directory.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string exe = Path.Combine(baseDir, "engine", "bin", "luanti.exe");

            if (!File.Exists(exe))
            {
                MessageBox.Show(
                    "luanti.exe not found:\n" + exe,
                    "GarbeLio - Cheetah Island",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                return 1;
            }

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = exe;
            psi.Arguments = "--gameid garbelio_cheetah";
            // Relative paths the engine opens resolve against its bin folder.
            psi.WorkingDirectory = Path.GetDirectoryName(exe);
            psi.UseShellExecute = false;

            // The launcher doesn't wait for the engine and exits with 0 once it starts.
            Process.Start(psi);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "GarbeLio - Cheetah Island",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
            return 1;
        }
    }
}

/*
 * Picks one of three start-up paths from the command-line arguments: a self-test run, a one-time
 * arrangement of existing windows, or the interactive form. The first two set the exit code to 0
 * on success and 1 on failure, then return without starting a message loop.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MengHuanMultiWindow
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length > 0 &&
                string.Equals(args[0], "--self-test", StringComparison.OrdinalIgnoreCase))
            {
                Environment.ExitCode = LayoutEngine.RunSelfTests() ? 0 : 1;
                return;
            }

            if (args.Length > 0 &&
                string.Equals(args[0], "--arrange-existing", StringComparison.OrdinalIgnoreCase))
            {
                NativeMethods.EnableBestDpiAwareness();
                Rectangle? source = null;
                // Both sizes must parse and be positive to build the source rectangle; otherwise
                // source stays null, so "--arrange-existing 800 0" passes null.
                if (args.Length >= 3 &&
                    int.TryParse(args[1], out var sourceWidth) &&
                    int.TryParse(args[2], out var sourceHeight) &&
                    sourceWidth > 0 &&
                    sourceHeight > 0)
                {
                    source = new Rectangle(0, 0, sourceWidth, sourceHeight);
                }
                // A missing fourth argument, or any value other than one-plus-four, falls back to
                // the automatic grid.
                var layout = args.Length >= 4 &&
                             string.Equals(args[3], "one-plus-four", StringComparison.OrdinalIgnoreCase)
                    ? MainForm.LayoutType.OnePlusFour
                    : MainForm.LayoutType.AutoGrid;
                Environment.ExitCode = MainForm.ArrangeExistingForDiagnostics(source, layout) ? 0 : 1;
                return;
            }

            NativeMethods.EnableBestDpiAwareness();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}

/*
 * Starts either as a headless converter or as the window. When the first argument is "--convert",
 * the arguments are parsed, the conversion runs inside the licence gate, and the process exits
 * with the code RunGated returns. Otherwise MainWindow opens, given the first argument when it
 * names an existing file.
 */
using System;
using System.IO;
using System.Windows;
using WelteRia.Core.ExcelToWord;
using WelteRia.Core.Licensing;

namespace FeasibilityTableConverter.Wpf;

public partial class App : System.Windows.Application
{
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // The switch only counts in first position and is matched case-insensitively; any other
        // first argument opens the window instead.
        if (e.Args.Length >= 1 && string.Equals(e.Args[0], "--convert", StringComparison.OrdinalIgnoreCase))
        {
            if (!LicenseCli.TryParse(e.Args, "--convert", positionalCount: 2,
                    out var positional, out var licDir, out var usage))
            {
                Console.Error.WriteLine("ERR:用法 --convert <in.xlsx> <out.docx> [--license-dir <dir>]（" + usage + "）");
                Shutdown(LicenseCli.ExitUsage);
                return;
            }

            int exit = LicenseCli.RunGated(
                product: "FTC",
                licenseDir: licDir,
                action: () =>
                {
                    var measurer = new WindowsFontWidthMeasurer();
                    // Each command-line run builds its own measurer, and the body returns the
                    // converted sheet count as invariant-culture text.
                    int count = ExcelToWordConverter.Convert(positional[0], positional[1], firstRowHeader: true, fontMeasurer: measurer);
                    return count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                },
                stdout: Console.Out,
                stderr: Console.Error);
            Shutdown(exit);
        }
        else
        {
            // Only an existing path is passed on, and MainWindow still ignores it unless the
            // extension is .xlsx.
            var initialFile = e.Args.Length >= 1 && File.Exists(e.Args[0]) ? e.Args[0] : null;
            var win = new MainWindow(initialFile);
            MainWindow = win;
            win.Show();
        }
    }
}

/*
 * Runs a small setup launcher. With no arguments it shows a fixed-size progress window, prepares
 * the client install under the user's local application data on a background thread, and starts
 * the client executable that preparation returns. It then exits with 0 on success or 1 on any
 * failure. With exactly "--verify-package" it instead runs the package checks and returns an exit
 * code without any window; any other arguments return 2. A shared flag blocks the user from
 * closing the window while preparation runs, and the Shown handler's finally block clears that
 * flag.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using Lorvitor.Updates;

namespace Lorvitor.Setup;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // HandleMode returns null only for an empty argument list, so only then does the windowed
        // path run.
        if (HandleMode(args) is int mode) return mode;
        ApplicationConfiguration.Initialize();
        bool ru = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";
        // Stays 1 unless the client process starts, so every failure path ends with exit code 1.
        int result = 1;
        using Form window = new()
        {
            Text = "DaltaTia",
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(422, 152),
            AutoScaleMode = AutoScaleMode.Dpi,
            BackColor = Color.FromArgb(16, 18, 27),
            ForeColor = Color.FromArgb(241, 243, 252)
        };
        using Icon? icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        window.Icon = icon;
        window.Controls.Add(new Label
        {
            Text = ru ? "Подготавливаем DaltaTia" : "Preparing DaltaTia",
            Font = new Font("Segoe UI", 17, FontStyle.Bold),
            Bounds = new Rectangle(24, 22, 374, 34)
        });
        window.Controls.Add(new Label
        {
            Text = ru ? "Проверяем клиентские файлы" : "Checking client files",
            Font = new Font("Segoe UI", 10f),
            ForeColor = Color.FromArgb(172, 180, 201),
            Bounds = new Rectangle(24, 64, 374, 24)
        });
        window.Controls.Add(new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 24,
            Bounds = new Rectangle(24, 105, 374, 10)
        });

        bool preparing = true;
        // Cancels every close request, including the handler's own, while preparing is true; that
        // is why finally clears the flag before calling Close.
        window.FormClosing += (_, e) => e.Cancel = preparing;
        window.Shown += async (_, _) =>
        {
            try
            {
                string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(localApp)) throw new IOException("Local application data is unavailable.");
                string installRoot = ClientUpdate.SafePath(localApp, InstallPackage.InstallLocation);
                // Prepare runs off the UI thread so the marquee keeps animating; the await resumes
                // on the UI thread for Process.Start and MessageBox.
                string client = await Task.Run(() => InstallPackage.Prepare(installRoot));
                ProcessStartInfo start = new(client)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(client)!
                };
                using Process process = Process.Start(start)
                    ?? throw new IOException("The DaltaTia client did not start.");
                // The launcher does not wait for the client; disposing the Process object leaves
                // the client running.
                result = 0;
            }
            catch (Exception problem)
            {
                string message = ru
                    ? "Не удалось открыть DaltaTia. Если клиент уже запущен, закройте его и откройте этот файл снова."
                    : "DaltaTia could not start. If the client is already open, close it and run this file again.";
                MessageBox.Show(window, message + Environment.NewLine + Environment.NewLine + problem.Message,
                    "DaltaTia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                preparing = false;
                window.Close();
            }
        };

        // Blocks until the Shown handler closes the window, so result is final when it is
        // returned.
        Application.Run(window);
        return result;
    }

    static int? HandleMode(string[] args)
    {
        // Example: ["--verify-package"] goes on to the checks, [] returns null, and ["x"] or any
        // two arguments return 2.
        if (args.Length != 1 || args[0] != "--verify-package")
            return args.Length == 0 ? null : 2;
        try
        {
            InstallPackage.VerifyEmbeddedPackage();
            InstallPackage.VerifyStandaloneInstallation();
            return 0;
        }
        catch (Exception problem)
        {
            // Writes the whole exception, stack trace included, to standard error; the caller sees
            // only exit code 1.
            Console.Error.WriteLine(problem);
            return 1;
        }
    }
}

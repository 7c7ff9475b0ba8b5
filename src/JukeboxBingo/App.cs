/*
 * Starts the app after the licence gate. With exactly "--self-test" and one more argument, it runs
 * the self-test and exits with 0 on success or 1 on an exception. Otherwise it shows the main
 * window.
 */
using Solvero.Licensing.Net10;

namespace JukeboxBingo.Wpf;

public sealed class App : System.Windows.Application
{
    [STAThread]
    public static int Main()
    {
        // The licence gate comes first for every start, the self-test included.
        SolveroLicenseGate.CheckOrExit();
        App app = new();

        return app.Run();
    }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // The pattern needs exactly two arguments, the first being "--self-test".
        if (e.Args is ["--self-test", _])
        {
            // No window is opened, so the app must not wait for one to close before shutting down.
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            try
            {
                SelfTest.Run(e.Args);
                Shutdown(0);
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error);
                Shutdown(1);
            }
            return;
        }

        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}

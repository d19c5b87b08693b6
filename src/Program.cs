/*
 * Starts the Windows Forms client once per machine: a global named mutex detects another running
 * instance, and only the first instance opens MainWindow, holding the mutex until its message loop
 * ends.
 */
using System.Threading;
using System.Windows.Forms;

namespace Taltedex;

internal static class Program
{
    internal const string Title = "Taltedex";

    private const string InstanceName = @"Global\Taltedex.Windows.Client";

    [STAThread]
    private static void Main()
    {
        Mutex mutex;
        bool newInstance;
        try
        {
            mutex = new Mutex(true, InstanceName, out newInstance);
        }
        catch (UnauthorizedAccessException)
        {
            // Access to a mutex created by another user's process can be denied, which is also
            // treated as the app already running.
            MessageBox.Show("Приложение уже открыто.", Title);
            return;
        }
        using (mutex)
        {
            if (!newInstance)
            {
                MessageBox.Show("Приложение уже открыто.", Title);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow());
        }
    }
}

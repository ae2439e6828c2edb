/*
 * Runs Velopack's startup hook first, then shows ClientForm as the main window.
 */
using System;
using System.Windows.Forms;
using Velopack;

namespace RemoteClient;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        VelopackApp.Build().Run();
        Application.Run(new ClientForm());
    }
}

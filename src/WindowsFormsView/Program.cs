/*
 * Entry point of the Windows Forms client. With "/manager" as the first argument, it sets up the
 * session manager and runs a message loop with no window. Otherwise it wires a controller to the
 * script adapter and this view, and passes the arguments, joined by spaces, as the session's
 * command line.
 */
using System;
using System.Windows.Forms;
using ELVAZO.NetworkClient.Controller;
using ELVAZO.NetworkClient.Resources;
using ELVAZO.NetworkClient.Stubs;

namespace ELVAZO.NetworkClient.WindowsFormsView
{
    /// <summary>
    /// Start des Programms: "/manager" führt den Manager der Sessions, sonst startet eine Session.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            if (args.Length > 0 && args[0] == "/manager")
            {
                ResourceProvider.SetupManager();
                // Runs the message loop with no main form, so it keeps going until
                // Application.Exit is called.
                Application.Run();
                return;
            }
            var controller = new NetworkClientController { Adapter = new ScriptAdapter(), View = new WindowsFormsView() };
            controller.StartProgram(string.Join(" ", args));
        }
    }
}

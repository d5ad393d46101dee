using System;
using System.Resources;
using System.Windows;
using BeldaRex;

// The program's Resource items are built into its en-GB satellite, Zu3D.resources (UICulture in
// Start.csproj): WPF's pack URIs find them there whatever the user's culture.
[assembly: NeutralResourcesLanguage("en-GB", UltimateResourceFallbackLocation.Satellite)]

namespace Start
{
    /// <summary>
    /// The program's start: exceptions nothing catches go to the error log, then the main window
    /// opens the project file named on the command line, or a new project.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) => ErrorLog.LogError((Exception)e.ExceptionObject, "Unhandled exception");

            Application app = new Application();
            // An exception on the window's thread is logged and the program goes on.
            app.DispatcherUnhandledException += (s, e) =>
            {
                ErrorLog.LogError(e.Exception, "Unhandled exception");
                e.Handled = true;
            };
            app.Run(new MainWindow(args.Length > 0 ? args[0] : null));
        }
    }
}

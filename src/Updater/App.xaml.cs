/*
 * Allows one running updater per machine by holding a named global mutex for the app's lifetime. A
 * later launch finds the mutex already exists and shuts down before normal startup.
 */
using System.Threading;
using System.Windows;

namespace Updater
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private Mutex _mutex;
        protected override void OnStartup(StartupEventArgs e)
        {
            
            bool isNew;
            _mutex = new Mutex(true, @"Global\UpdaterSingleInstance_6F9A2C4E", out isNew);
            if (!isNew)
            {
                _mutex.Dispose();
                // Nulling the field makes OnExit skip releasing a mutex this instance never owned.
                _mutex = null;
                Shutdown();
                return;
            }

            base.OnStartup(e);
        }


        protected override void OnExit(ExitEventArgs e)
        {
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
            base.OnExit(e);
        }
    }
}

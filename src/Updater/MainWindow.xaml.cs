/*
 * Shows the updater window, asks ServiceLauncher to install or update the client while mirroring
 * its progress in a bar and a status line, then starts launcher.exe from the application folder
 * and shuts the application down. Texts come from a file loaded in the constructor and are looked
 * up by number, so that load must happen before any lookup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Launcher;

namespace Updater
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor and used by Window_Loaded for the whole install or
        /// update run.
        /// </summary>
        private ServiceLauncher launcher;

        public MainWindow()
        {
            InitializeComponent();
            
            this.launcher = new ServiceLauncher();
            
            // Loaded before the title and status texts are read, because every later lookup in
            // this window depends on this file.
            gTextManager.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Launcher", "texts.txt"));
            TitleText.Text = gTextManager.Get(71);
            StatusText.Text = gTextManager.Get(72);
        }


        /// <summary>
        /// Runs once the window has loaded. Because it is async void and nothing awaits it, every
        /// exception has to be caught here, and every path ends in shutdown.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Progress objects made here capture the UI thread's context, so reports raised
                // inside the download code run on the UI thread and may set the controls directly.
                var progress = new Progress<double>(v =>
                {
                    MainProgressBar.Value = v;
                    PercentText.Text = $"{v:F0}%";
                });

                var statusProgress = new Progress<string>(t => StatusText.Text = t);

                
                // True means a client was installed or a patch was applied. False means nothing
                // was needed, a hash check failed or the client install failed.
                bool success = await launcher.InitializeClient(progress, statusProgress);
                if (success)
                {
                    StatusText.Text = gTextManager.Get(73);
                    // The pause keeps the final status readable before the window closes.
                    await System.Threading.Tasks.Task.Delay(1500);
                }
                else
                {
                    StatusText.Text = gTextManager.Get(74);
                    await System.Threading.Tasks.Task.Delay(1000);
                }

                // The launcher is started on both outcomes, and shutdown follows even if starting
                // it failed.
                LaunchLauncher();
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Reached when the update throws, such as on a network error or a patch hash
                // mismatch. The launcher is not started on this path.
                MessageBox.Show(
                    string.Format(gTextManager.Get(64), ex.Message),
                    gTextManager.Get(61), MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Starts launcher.exe with the application folder as its working directory. A missing file
        /// or a failed start only shows an error and returns, and the caller still shuts down.
        /// </summary>
        private void LaunchLauncher()
        {
            string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.exe");
            if (File.Exists(exePath))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exePath,
                        UseShellExecute = true,
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        string.Format(gTextManager.Get(75), ex.Message),
                        gTextManager.Get(61), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show(gTextManager.Get(76), gTextManager.Get(61), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
         
    }
}

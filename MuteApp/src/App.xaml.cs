/*
 * Starts the app as a single instance guarded by a named mutex. The first process creates the main
 * window, routes unhandled exceptions to a crash report, listens on a pipe for later launches and
 * creates the power manager. A second process sends to that pipe and shuts down before any of this
 * runs. On exit or session end the lights are switched off, with a short pause.
 */
using NAudio.CoreAudioApi;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MuteApp
{
    public partial class App
    {
        /// <summary>
        /// The name makes every process of the app open the same kernel mutex; passing true gives
        /// this thread ownership when this call is the one that creates it.
        /// </summary>
        private static Mutex singleInstanceMutex = new Mutex(true, "{4B5AF8C2-328B-4D77-A3B9-83701C31F6D4}");

        private const Int32 SW_MAXIMIZE = 3;
        private const Int32 SW_SHOWNORMAL = 1;
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, Int32 cmdShow);

        public static forms.MainWindow mainForm;

        private void Application_Startup(object sender, System.Windows.StartupEventArgs e)
        {
            bool instanceCountOne = true;

            // A zero timeout returns at once: true when this thread already owns the mutex or it
            // is free, false while another process holds it. An abandoned mutex throws, is
            // swallowed, and leaves the default true, so this process starts normally.
            try { instanceCountOne = singleInstanceMutex.WaitOne(TimeSpan.Zero, true); }
            catch { }

            if (instanceCountOne)
            {
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                mainForm = new forms.MainWindow();
            }
            else
            {
                // Only a second process gets here; the return keeps it from starting the pipe
                // listener and power manager.
                LuxSingleInstance.SendToPipe();
                System.Windows.Application.Current.Shutdown();
                return;
            }

            LuxSingleInstance.ListenToPipe(mainForm);
            new LuxPowerManager();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            ReportCrash((Exception)args.ExceptionObject);
            // Exits with code 0 after the report is sent, so the process does not continue in an
            // unknown state.
            Environment.Exit(0);

        }

        private static void ReportCrash(Exception exception)
        {

            var reportCrash = new CrashReporterDotNET.ReportCrash
            {
                ToEmail = "crash.reports@mail.example",
            };
            reportCrash.Send(exception);

        }

        private void Application_Exit(object sender, System.Windows.ExitEventArgs e)
        {
            try
            {
                LuxLight.SwitchOffTemporary();
                Thread.Sleep(200); // Give time for the lights to switch off
            }
            catch { }
        }

        private void Application_SessionEnding(object sender, System.Windows.SessionEndingCancelEventArgs e)
        {
            try
            {
                // Same switch-off as Application_Exit, run when the Windows session ends; a
                // failure is swallowed so the session can still close.
                LuxLight.SwitchOffTemporary();
                Thread.Sleep(200); // Give time for the lights to switch off
            }
            catch { }
        }
    }
}

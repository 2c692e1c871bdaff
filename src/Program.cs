/*
 * Starts the planner as a single instance per session. A named mutex detects an instance that is
 * already running, and a named auto-reset event lets a second launch signal that instance instead
 * of opening another window. The first instance loads the saved state, applies an optional
 * "--theme N" argument, and runs the main window.
 */
using System;
using System.Threading;
using System.Windows;

namespace WeekDesk
{
    internal static class Program
    {
        // Signalled by a second launch.
        internal static EventWaitHandle ReopenRequest { get; private set; }

        /// <summary>
        /// WPF needs the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // .NET knows only a few encodings until this runs; the RTF, .doc and GBK text readers
            // need code pages 1252, 54936, 932, 936 and 950.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            bool firstInstance;
            bool oldVersionRunning;
            // The out value is true when this call created the event. A running instance that
            // holds the mutex but not the event therefore gets a message instead of a signal.
            using (EventWaitHandle reopen = new EventWaitHandle(false, EventResetMode.AutoReset,
                @"Local\WeekDesk.Share.Reopen.3E1A7C95", out oldVersionRunning))
            using (new Mutex(true, @"Local\WeekDesk.Share.Planner.3E1A7C95", out firstInstance))
            {
                // The signal is auto-reset, so each extra launch wakes one waiter once, and the
                // new process exits either way.
                if (!firstInstance)
                {
                    if (oldVersionRunning)
                        System.Windows.MessageBox.Show("旧版周计划仍在运行。请先到旧版设置中退出程序，再打开新版。", "周计划");
                    else
                        reopen.Set();
                    return;
                }

                try
                {
                    // The event stays open until application.Run returns, because the using block
                    // disposes it only after that.
                    ReopenRequest = reopen;
                    Application application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                    Planner planner = new Planner(Store.Load(), DateTime.Today);
                    int theme = -1;
                    // The argument is applied only when it is a valid index that differs from the
                    // stored theme. Saving waits until the window has rendered its content.
                    bool changeTheme = args.Length == 2 && args[0] == "--theme"
                        && Int32.TryParse(args[1], out theme) && theme >= 0 && theme < PlannerTheme.Count && theme != planner.Data.Theme;
                    if (changeTheme) planner.Data.Theme = theme;
                    PlannerWindow window = new PlannerWindow(planner, false);
                    if (changeTheme)
                        window.ContentRendered += delegate { Store.Save(planner.Data); };
                    application.Run(window);
                }
                catch (Exception ex)
                {
                    // Failures such as Store.Load rejecting a damaged file end startup here, and
                    // nothing is written back.
                    System.Windows.MessageBox.Show(ex.GetBaseException().Message,
                        "周计划未能启动", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}

/*
 * Entry point: with exactly two arguments it unpacks through UnPackUtil and prints the reported
 * start and end times without opening a window; otherwise it runs the main window.
 */
using System;
using System.Windows.Forms;
using Hermes.Ui;
using Dratanix;


namespace Hermes {
    class App {

        /// <summary>
        /// Calls to this method are dropped from builds without the DEBUG symbol, so trace output
        /// reaches the console only in debug builds.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        static void CreateConsoleTracer() {
            System.Diagnostics.Debug.Listeners.Add(new System.Diagnostics.ConsoleTraceListener());
        }

        static void Main(string[] args) {
            CreateConsoleTracer();
            if (args.Length == 2) {
                UnPackUtil unPackUtil = new UnPackUtil(args[0], args[1]);
                unPackUtil.UnPack();
                Console.WriteLine("Start: " + unPackUtil.Start);
                Console.WriteLine("End  : " + unPackUtil.End);
                return;
            }
            MainWindowCore c = new MainWindowCore();
            Application.Run(c.View);
        }
    }
}

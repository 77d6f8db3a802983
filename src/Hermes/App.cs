using System.Security.AccessControl;
using System.Windows.Forms;
using Hermes.Ui;


namespace Hermes {
    class App {

        [System.Diagnostics.Conditional("DEBUG")]
        static void CreateConsoleTracer() {
            System.Diagnostics.Debug.Listeners.Add(new System.Diagnostics.ConsoleTraceListener());
        }

        static void Main(string[] args) {
            MainWindowCore c = new MainWindowCore();
            Application.Run(c.View);
        }
    }
}

/*
 * Entry point: creates the application and runs it with the main window as its only window.
 */
using System.Windows;

namespace launcher2_updater {
    public sealed class App : Application {
        [System.STAThread]
        public static void Main() {
            App app = new App();
            app.Run(new MainWindow());
        }
    }
}

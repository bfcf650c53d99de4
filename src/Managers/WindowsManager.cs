using System.Windows;

namespace DalvaTor.Managers
{
    public class WindowsManager
    {
        /// <summary>
        /// Shows the main window, restores it when minimized and brings it to the front.
        /// </summary>
        public void ShowMainWindow()
        {
            Window window = Application.Current.MainWindow;
            window.Show();
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
        }
    }
}

/*
 * Code-behind for a window that shows license information. On load, it gives its LicenseViewModel
 * a close command. Closing only hides the window, so the same instance can be shown again, and
 * hyperlink clicks open their URI through OpenBrowserStartUp.
 */
using MIROVIA.BrareNor.SystemInformation.TaskTray.Command;
using MIROVIA.BrareNor.SystemInformation.TaskTray.Utils;
using System.ComponentModel;
using System.Windows;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.Views
{
    /// <summary>
    /// LicenseInfo.xaml の相互作用ロジック
    /// </summary>
    public partial class LicenseInfo : Window
    {
        readonly OpenBrowserStartUp _openBrowserStartUp = new OpenBrowserStartUp();

        public LicenseInfo()
        {
            InitializeComponent();
        }

        private void CloseWindow()
        {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The cast throws if DataContext is not a LicenseViewModel by the time the window
            // loads.
            var vm = (ViewModels.LicenseViewModel)DataContext;
            vm.CloseCommand = new RelayCommand(CloseWindow);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // CloseWindow calls Close, which raises this event, so the close command also only
            // hides the window.
            e.Cancel = true;
            Visibility = Visibility.Hidden;
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            _openBrowserStartUp.StartUp(e.Uri.AbsoluteUri);
        }
    }
}

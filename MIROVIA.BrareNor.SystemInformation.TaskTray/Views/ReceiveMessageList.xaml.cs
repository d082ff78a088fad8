/*
 * Code-behind for the received-message list window. It passes the grid size to its
 * ReceiveMessageListViewModel whenever the window resizes, and on load it sets the view model's
 * close command. Refresh either leaves the hidden-only view or reloads the first page. Closing is
 * cancelled and the window is only hidden.
 */
using MIROVIA.BrareNor.SystemInformation.Common;
using MIROVIA.BrareNor.SystemInformation.TaskTray.Command;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.Views
{
    /// <summary>
    /// ReceiveMessageList.xaml の相互作用ロジック
    /// </summary>
    public partial class ReceiveMessageList : Window
    {
        public ReceiveMessageList()
        {
            InitializeComponent();
            SizeChanged += MainWindow_SizeChanged;

            // Runs once at construction to push an initial size; the handler ignores its arguments
            // and does nothing while DataContext is not the expected view model.
            MainWindow_SizeChanged(null, null);
        }

        public void Refresh(bool unHide)
        {
            var vm = (ViewModels.ReceiveMessageListViewModel)DataContext;

            // When unHide is set and the list shows only hidden messages, only the flag is
            // switched off, and the method returns without resetting the page or calling LoadData.
            if (unHide && vm.ShowOnlyHidden)
            {
                vm.ShowOnlyHidden = false;
                return;
            }

            vm.CurrentPageIndex = 0;
            vm.LoadData(false);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var vm = (ViewModels.ReceiveMessageListViewModel)DataContext;
            vm.CloseCommand = new RelayCommand(CloseWindow);
        }

        private void CloseWindow()
        {
            this.Close();
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (DataContext is ViewModels.ReceiveMessageListViewModel vm)
            {
                // For example, a grid of 805 by 602 passes 800 by 600.
                vm.SetSize(mainGrid.ActualWidth - 5, mainGrid.ActualHeight - 2);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Visibility = Visibility.Hidden;
        }
    }
}

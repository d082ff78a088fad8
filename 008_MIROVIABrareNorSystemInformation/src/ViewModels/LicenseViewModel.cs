using System.ComponentModel;
using System.Reflection;
using System.Windows.Input;
using MIROVIA.BrareNor.SystemInformation.TaskTray.Utils;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.ViewModels
{
    /// <summary>
    /// ライセンス情報画面のビューモデル
    /// </summary>
    internal class LicenseViewModel : INotifyPropertyChanged
    {
        private ICommand _closeCommand;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>製品名</summary>
        public string ProductName { get; } = AppUtils.GetProductName();

        /// <summary>バージョン</summary>
        public string Version { get; } = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>閉じる</summary>
        public ICommand CloseCommand
        {
            get { return _closeCommand; }
            set
            {
                if (_closeCommand != value)
                {
                    _closeCommand = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CloseCommand"));
                }
            }
        }
    }
}

/*
 * View model for the license window. Product name and version are read once, when the instance is
 * built. CloseCommand is a settable command that raises PropertyChanged through OnPropertyChanged
 * when its reference changes. It starts null, so a binding to it has nothing to run until a
 * command is assigned.
 */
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
        #region event
        /// <summary>
        /// プロパティ変更イベント
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region メンバ変数
        /// <summary>
        /// Backing field for CloseCommand, null until assigned.
        /// </summary>
        private ICommand _closeCommand;
        #endregion

        #region プロパティ
        /// <summary>
        /// 製品名
        /// </summary>
        public string ProductName { get; } = AppUtils.GetProductName();

        /// <summary>
        /// バージョン
        /// </summary>
        public string Version { get; } = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// 閉じる
        /// </summary>
        public ICommand CloseCommand
        {
            get { return _closeCommand; }
            set
            {
                // Assigning the same instance again raises no event.
                if (_closeCommand != value)
                {
                    _closeCommand = value;
                    // The name is a string literal, so renaming the property means changing it
                    // here too.
                    OnPropertyChanged("CloseCommand");
                }
            }
        }
        #endregion

        #region メソッド
        /// <summary>
        /// プロパティ変更通知
        /// </summary>
        /// <param name="propertyName">プロパティ名</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}

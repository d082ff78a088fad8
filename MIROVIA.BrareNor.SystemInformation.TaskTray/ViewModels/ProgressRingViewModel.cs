/*
 * Keeps one busy flag for a processing indicator that a view can bind to. Show and Hide are the
 * only ways to change it from outside, through the private setter, which raises PropertyChanged
 * with the name "IsActive" only when the value really changes, so calling Show twice in a row
 * gives one notification.
 */
using System.ComponentModel;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.ViewModels
{
    /// <summary>
    /// 処理中表示のビューモデル
    /// </summary>
    public class ProgressRingViewModel : INotifyPropertyChanged
    {
        #region event
        /// <summary>
        /// プロパティ変更イベント
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region メンバ変数
        private bool _isActive;
        #endregion

        #region プロパティ
        /// <summary>
        /// 処理中
        /// </summary>
        public bool IsActive
        {
            get { return _isActive; }
            private set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    OnPropertyChanged("IsActive");
                }
            }
        }
        #endregion

        #region メソッド
        /// <summary>
        /// 処理中表示
        /// </summary>
        public void Show()
        {
            IsActive = true;
        }

        /// <summary>
        /// 処理中非表示
        /// </summary>
        public void Hide()
        {
            IsActive = false;
        }

        /// <summary>
        /// プロパティ変更通知
        /// </summary>
        /// <param name="propertyName">プロパティ名</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // When nothing has subscribed yet, the flag still changes but no event is raised; a
            // view bound later reads IsActive itself.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}

using System.ComponentModel;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.ViewModels
{
    /// <summary>
    /// 処理中表示のビューモデル
    /// </summary>
    public class ProgressRingViewModel : INotifyPropertyChanged
    {
        private bool _isActive;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>処理中</summary>
        public bool IsActive
        {
            get { return _isActive; }
            private set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsActive"));
                }
            }
        }

        public void Show() => IsActive = true;

        public void Hide() => IsActive = false;
    }
}

/*
 * Holds the state of a message banner that a view binds to: its text, its visibility and three
 * brushes. Each property raises PropertyChanged only when the new value differs from the stored
 * one. Clear hides the banner and restores the default colours. SetInfo and SetErr show it in a
 * blue or red scheme with a faint tinted background. All three methods assign the brushes and
 * visibility before the text, so a listener receives the Message notification last.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.ViewModels
{
    public class InformationViewModel : INotifyPropertyChanged
    {
        #region event
        /// <summary>
        /// プロパティ変更イベント
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region メンバ変数
        /// <summary>
        /// These initial values are the same ones Clear restores, so a new instance starts hidden,
        /// with an empty message and the default colours.
        /// </summary>
        private string _message = String.Empty;
        private Visibility _visible = Visibility.Collapsed;
        private SolidColorBrush _fontColor = Brushes.Black;
        private SolidColorBrush _borderColor = Brushes.Gray;
        private SolidColorBrush _backColor = Brushes.Transparent;
        #endregion

        #region プロパティ
        /// <summary>
        /// メッセージ
        /// </summary>
        public string Message
        {
            get { return _message; }
            set
            {
                // Strings compare by value, so assigning the same text again raises no
                // notification.
                if (_message != value)
                {
                    _message = value;
                    OnPropertyChanged("Message");
                }
            }
        }

        /// <summary>
        /// 表示・非表示
        /// </summary>
        public Visibility Visible
        {
            get { return _visible; }
            set
            {
                if (_visible != value)
                {
                    _visible = value;
                    OnPropertyChanged("Visible");
                }
            }
        }

        /// <summary>
        /// フォント色
        /// </summary>
        public SolidColorBrush FontColor
        {
            get { return _fontColor; }
            set
            {
                // Brushes compare by reference, so assigning the same shared Brushes instance
                // again stays silent.
                if (_fontColor != value)
                {
                    _fontColor = value;
                    OnPropertyChanged("FontColor");
                }
            }
        }

        /// <summary>
        /// 境界線
        /// </summary>
        public SolidColorBrush BorderColor
        {
            get { return _borderColor; }
            set
            {
                if (_borderColor != value)
                {
                    _borderColor = value;
                    OnPropertyChanged("BorderColor");
                }
            }
        }

        /// <summary>
        /// 背景色
        /// </summary>
        public SolidColorBrush BackColor
        {
            get { return _backColor; }
            set
            {
                // SetInfo and SetErr create a new background brush on every call, so this check
                // sees a change and notifies each time, even when the colour is the same.
                if (_backColor != value)
                {
                    _backColor = value;
                    OnPropertyChanged("BackColor");
                }
            }
        }
        #endregion

        #region メソッド
        /// <summary>
        /// コントロールリセット
        /// </summary>
        public void Clear()
        {
            // Order matters for listeners: colours and visibility change first, and the message is
            // emptied last.
            BorderColor = Brushes.Gray;
            BackColor = Brushes.Transparent;
            FontColor = Brushes.Black;
            Visible = Visibility.Collapsed;
            Message = String.Empty;
        }

        /// <summary>
        /// メッセージ表示（INFO）
        /// </summary>
        /// <param name="message">メッセージ</param>
        public void SetInfo(string message)
        {
            BorderColor = Brushes.Blue;
            // An alpha of 10 out of 255 keeps the blue fill nearly transparent behind the fully
            // opaque blue text and border.
            BackColor = new SolidColorBrush(Color.FromArgb(10, 0, 0, 255));
            FontColor = Brushes.Blue;
            // Visibility is switched on before the text is set, so the banner is already shown
            // when the Message notification arrives.
            Visible = Visibility.Visible;
            Message = message;
        }

        /// <summary>
        /// メッセージ表示（WARN・ERR）
        /// </summary>
        /// <param name="message">メッセージ</param>
        public void SetErr(string message)
        {
            BorderColor = Brushes.Red;
            BackColor = new SolidColorBrush(Color.FromArgb(10, 255, 0, 0));
            FontColor = Brushes.Red;
            Visible = Visibility.Visible;
            Message = message;
        }

        /// <summary>
        /// プロパティ変更通知
        /// </summary>
        /// <param name="propertyName">プロパティ名</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Nothing is raised while no handler is attached.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

    }
}

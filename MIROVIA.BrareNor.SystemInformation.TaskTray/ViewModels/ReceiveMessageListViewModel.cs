/*
 * Drives a paged list of received messages for the current Windows user. It loads one page at a
 * time through MessageDataModel, lets the user mark rows as hidden, and writes those marks back in
 * one batch. Every load reads the user's SID and company id, the zero-based page index, the page
 * size and the hidden-only filter. Changing the page size or the filter resets the index to 0 and
 * reloads, and the navigation commands move the index and reload. Marks are kept per message id in
 * _checkedItemList across page changes: CacheCheckedInfo saves the current page's marks before a
 * load, and RestoreCheckedInfo applies them to the new page. IsLoading disables the navigation and
 * update commands while a load runs.
 */
using DeskTopTimerecorder.Utility;
using MIROVIA.BrareNor.SystemInformation.DbAccess.DbEntity;
using MIROVIA.BrareNor.SystemInformation.TaskTray.Behavior.Enum;
using MIROVIA.BrareNor.SystemInformation.TaskTray.Collections;
using MIROVIA.BrareNor.SystemInformation.TaskTray.Command;
using MIROVIA.BrareNor.SystemInformation.TaskTray.Models;
using MIROVIA.BrareNor.SystemInformation.TaskTray.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.ViewModels
{
    internal class ReceiveMessageListViewModel : INotifyPropertyChanged
    {
        #region 変数
        /// <summary>
        /// 表示リソース
        /// </summary>
        private Dictionary<string, string> _localizedTexts             = new Dictionary<string, string>();

        /// <summary>
        /// メッセージ情報
        /// </summary>
        private ObservableCollectionBinding<InfoMessage> _messages     = new ObservableCollectionBinding<InfoMessage>();

        /// <summary>
        /// チェック情報
        /// </summary>
        private Dictionary<long, bool> _checkedItemList                = new Dictionary<long, bool>();

        /// <summary>
        /// 企業ID
        /// </summary>
        private int _siteid;

        /// <summary>
        /// ユーザSID
        /// </summary>
        private string _sid;

        /// <summary>
        /// ページサイズリスト
        /// </summary>
        private ObservableCollection<int> _pageSizeList;

        /// <summary>
        /// 現在ページのインデックス
        /// </summary>
        private int _currentPageIndex;

        /// <summary>
        /// 総ページ数
        /// </summary>
        private int _totalPageCount;

        /// <summary>
        /// 表示ページサイズ
        /// </summary>
        private int _pageSize;

        /// <summary>
        /// 非表示のみ表示
        /// </summary>
        private bool _showOnlyHidden;


        /// <summary>
        /// 選択したアイテム
        /// </summary>
        private InfoMessage _selectedItem;

        /// <summary>
        /// 選択したアイテム（複数）
        /// </summary>
        private IEnumerable _selectedItems;

        /// <summary>
        /// 列の最小幅
        /// </summary>
        private double _minWidth = double.NaN;

        /// <summary>
        /// 行の最大高さ
        /// </summary>
        private double _maxHeight = double.NaN;

        /// <summary>
        /// メッセージタイトル
        /// </summary>
        private string _messageTitle = String.Empty;

        /// <summary>
        /// メッセージ本文
        /// </summary>
        private string _messageBody = String.Empty;

        /// <summary>
        /// 情報表示コントロールビューモデル
        /// </summary>
        private InformationViewModel _info = new InformationViewModel();

        /// <summary>
        /// ページ番号
        /// </summary>
        private string _pageInformation;


        /// <summary>
        /// ビュー通知用フラグ（ページサイズ変更）
        /// </summary>
        private bool _eventSkip;

        /// <summary>
        /// ローディング中フラグ
        /// </summary>
        private bool _isLoading;

        /// <summary>
        /// スクロール位置
        /// </summary>
        private Scroll _scroll;

        /// <summary>
        /// Progressリングコントロールビューモデル
        /// </summary>
        private ProgressRingViewModel _progress = new ProgressRingViewModel();

        /// <summary>
        /// 次ページ表示
        /// </summary>
        private ICommand _nextPageCommand;

        /// <summary>
        /// 前ページ表示
        /// </summary>
        private ICommand _previousPageCommand;

        /// <summary>
        /// 最初のページ表示
        /// </summary>
        private ICommand _firstPageCommand;

        /// <summary>
        /// 最後のページ表示
        /// </summary>
        private ICommand _lastPageCommand;

        /// <summary>
        /// メッセージ表示状態更新
        /// </summary>
        private ICommand _updateCommand;

        /// <summary>
        /// 閉じる
        /// </summary>
        private ICommand _closeCommand;

        /// <summary>
        /// 全選択・解除
        /// </summary>
        private ICommand _toggleAllSelectionCommand;

        /// <summary>
        /// 行の最大高さ最小値
        /// </summary>
        private const int TITLE_MIN_HEIGHT = 80;
        #endregion

        #region event
        /// <summary>
        /// プロパティ変更イベント
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region プロパティ
        /// <summary>
        /// ページサイズリスト
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<int> PageSizeListItems
        {
            get { return _pageSizeList; }
            set
            {
                if (_pageSizeList != value)
                {
                    _pageSizeList = value;
                    OnPropertyChanged("PageSizeListItems");
                }
            }
        }

        /// <summary>
        /// 1ページに表示する件数
        /// </summary>
        public int SelectedPageSize
        {
            get
            {
                return _pageSize;
            }
            set
            {
                // Only a real change gets this far. While _eventSkip is set, as in the
                // constructor, the value is stored and notified but nothing reloads. Without the
                // skip, LoadData would run before the commands exist, and the IsLoading setter
                // would dereference them.
                if (_pageSize != value)
                {
                    _pageSize = value;
                    OnPropertyChanged("SelectedPageSize");

                    // イベントスキップ
                    if (!_eventSkip)
                    {
                        // 「ページサイズ」変更イベント
                        OnSeletedPageSizeChanged();
                    }
                }
            }
        }

        /// <summary>
        /// スクロール位置
        /// </summary>
        public Scroll KickScroll
        {
            get { return _scroll; }
            set
            {
                // There is no equality check here, so setting the same Scroll value again still
                // notifies. LoadData sets ToTop after every successful load so that each new page
                // starts scrolled to the top.
                _scroll = value;
                OnPropertyChanged("KickScroll");
            }
        }

        /// <summary>
        /// 列の最小幅
        /// </summary>
        public double ColumnMinWidth {
            get
            {
                return _minWidth;
            }
            set
            {
                // The field starts as NaN, which compares unequal to every value, so the first
                // assignment always notifies. SetSize sets this to a quarter of the width it is
                // given.
                if (_minWidth != value)
                {
                    _minWidth = value;
                    OnPropertyChanged("ColumnMinWidth");
                }
            }
        }

        /// <summary>
        /// 行の最大高さ
        /// </summary>
        public double RowMaxHeight {
            get
            {
                return _maxHeight;
            }
            set
            {
                // The check compares against the requested value, not the clamped one. Example:
                // SetSize(400, 100) requests 75, which is stored as 80. A later request of 75
                // again differs from the stored 80, so it notifies again.
                if (_maxHeight != value)
                {
                    // タイトル存在考慮ため
                    if (value < TITLE_MIN_HEIGHT)
                    {
                        _maxHeight = TITLE_MIN_HEIGHT;
                    }
                    else
                    {
                        _maxHeight = value;
                    }
                    OnPropertyChanged("RowMaxHeight");
                }
            }
        }

        /// <summary>
        /// メッセージリスト
        /// </summary>
        public ObservableCollection<InfoMessage> MessageListItem
        {
            get
            {
                return _messages.DataSource;
            }
            set
            {
                // The list is held as the DataSource of the _messages wrapper. LoadData builds a
                // new collection for each page, so each load replaces the reference and raises a
                // notification rather than editing items in place.
                if (_messages.DataSource != value)
                {
                    _messages.DataSource = value;
                    OnPropertyChanged("MessageListItem");
                }
            }
        }

        /// <summary>
        /// 選択したメッセージ
        /// </summary>
        public InfoMessage SelectedMessage
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                // A new selection fills the title and body, and through OnSelectedItemChanged it
                // marks a new message as read.
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                    OnPropertyChanged("SelectedMessage");
                    OnSelectedItemChanged();
                }
            }
        }

        public IEnumerable SelectedItems
        {
            get { return _selectedItems; }
            set
            {
                // This also calls OnSelectedItemChanged, which reads only _selectedItem. A change
                // to the multi-selection therefore reapplies the title, body and read state of the
                // single selected message.
                if (_selectedItems != value)
                {
                    _selectedItems = value;
                    OnPropertyChanged("SelectedItems");
                    OnSelectedItemChanged();
                }
            }
        }

        /// <summary>
        /// 非表示のみ表示
        /// </summary>
        public bool ShowOnlyHidden
        {
            get
            {
                return _showOnlyHidden;
            }
            set
            {
                // Unless _eventSkip is set, a real change clears all stored marks and reloads from
                // the first page.
                if (_showOnlyHidden != value)
                {
                    _showOnlyHidden = value;
                    OnPropertyChanged("ShowOnlyHidden");

                    // イベントスキップ
                    if (!_eventSkip)
                    {
                        // 非表示のみ表示チェック
                        OnCheckedShowOnlyHiddenChanged();
                    }
                }
            }
        }
        
        /// <summary>
        /// タイトル
        /// </summary>
        public string MessageTitle
        {
            get { return _messageTitle; }
            set
            {
                if (_messageTitle != value)
                {
                    _messageTitle = value;
                    OnPropertyChanged("MessageTitle");
                }
            }
        }

        /// <summary>
        /// 内容
        /// </summary>
        public string MessageBody
        {
            get { return _messageBody; }
            set
            {
                if (_messageBody != value)
                {
                    _messageBody = value;
                    OnPropertyChanged("MessageBody");
                }
            }
        }
        
        /// <summary>
        /// 情報表示コントロールビューモデル
        /// </summary>
        public InformationViewModel Information
        {
            get { return _info; }
            set 
            {
                if (_info != value)
                {
                    _info = value;
                    OnPropertyChanged("Information");
                }
            }
        }

        /// <summary>
        /// Loading中フラグ
        /// </summary>
        public bool IsLoading
        {
            get { return _isLoading; }
            // This setter notifies without an equality check and re-queries CanExecute on the five
            // commands, because their predicates read _isLoading. The casts require that each
            // command is a RelayCommand, as the constructor creates them.
            private set
            {
                _isLoading = value;
                OnPropertyChanged("IsLoading");
                ((RelayCommand)FirstPageCommand).RaiseCanExecuteChanged();
                ((RelayCommand)LastPageCommand).RaiseCanExecuteChanged();
                ((RelayCommand)PreviousPageCommand).RaiseCanExecuteChanged();
                ((RelayCommand)NextPageCommand).RaiseCanExecuteChanged();
                ((RelayCommand)UpdateCommand).RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// ProgressRingコントロールビューモデル
        /// </summary>
        public ProgressRingViewModel Progress
        {
            // LoadData and Update call Show and Hide on the instance held here.
            get { return _progress; }
            set
            {
                if (_progress != value)
                {
                    _progress = value;
                    OnPropertyChanged("Progress");
                }
            }
        }

        /// <summary>
        /// ページ番号
        /// </summary>
        public string PageInformation
        {
            get
            {
                return _pageInformation;
            }
            set
            {
                if (_pageInformation != value)
                {
                    _pageInformation = value;
                    OnPropertyChanged("PageInformation");
                }
            }
        }

        /// <summary>
        /// ページ番号
        /// ※ボタン無効のための制御
        /// </summary>
        public int CurrentPageIndex
        {
            get
            {
                return _currentPageIndex;
            }
            set
            {
                // Writing the index here only moves it. Nothing reloads, and the commands'
                // CanExecute is not re-queried until the next IsLoading change.
                _currentPageIndex = value;
            }
        }

        /// <summary>
        /// 前ページ
        /// </summary>
        public ICommand PreviousPageCommand
        {
            get { return _previousPageCommand; }
            set
            {
                if (_previousPageCommand != value)
                {
                    _previousPageCommand = value;
                    OnPropertyChanged("PreviousPageCommand");
                }
            }
        }

        /// <summary>
        /// 次ページ
        /// </summary>
        public ICommand NextPageCommand
        {
            get { return _nextPageCommand; }
            set
            {
                if (_nextPageCommand != value)
                {
                    _nextPageCommand = value;
                    OnPropertyChanged("NextPageCommand");
                }
            }
        }

        /// <summary>
        /// 最初のページ
        /// </summary>
        public ICommand FirstPageCommand
        {
            get { return _firstPageCommand; }
            set
            {
                if (_firstPageCommand != value)
                {
                    _firstPageCommand = value;
                    OnPropertyChanged("FirstPageCommand");
                }
            }
        }

        /// <summary>
        /// 最後のページ
        /// </summary>
        public ICommand LastPageCommand
        {
            get { return _lastPageCommand; }
            set
            {
                if (_lastPageCommand != value)
                {
                    _lastPageCommand = value;
                    OnPropertyChanged("LastPageCommand");
                }
            }
        }

        /// <summary>
        /// 更新
        /// </summary>
        public ICommand UpdateCommand
        {
            get { return _updateCommand; }
            set
            {
                if (_updateCommand != value)
                {
                    _updateCommand = value;
                    OnPropertyChanged("UpdateCommand");
                }
            }
        }

        /// <summary>
        /// ウィンドウを閉じる
        /// </summary>
        public ICommand CloseCommand
        {
            get { return _closeCommand; }
            set
            {
                if (_closeCommand != value)
                {
                    _closeCommand = value;
                    OnPropertyChanged("CloseCommand");
                }
            }
        }

        /// <summary>
        /// 全選択
        /// </summary>
        public ICommand ToggleAllSelectionCommand
        {
            get { return _toggleAllSelectionCommand; }
            set
            {
                if (_toggleAllSelectionCommand != value)
                {
                    _toggleAllSelectionCommand = value;
                    OnPropertyChanged("ToggleAllSelectionCommand");
                }
            }
        }

        #endregion

        #region コンストラクタ
        /// <summary>
        /// 初期表示
        /// </summary>
        public ReceiveMessageListViewModel()
        {
            // Until the finally block runs, the page-size and filter setters store and notify but
            // do not reload. This leaves a single initial load at the end of the constructor,
            // after the commands exist.
            try
            {
                #region 非同期回避（各処理でイベント実行されるとスレッド干渉による例外発生するイベント回避）
                // 実行準備イベントスキップ
                _eventSkip = true;
                #endregion

                #region 情報表示クリア
                _info.Clear();
                #endregion

                #region 画面情報
                // ユーザSID
                _sid = WindowsIdentity.GetCurrent().User.ToString();
                #endregion

                #region ページサイズリスト初期化
                // The page sizes offered are 10 and 100, and the first entry, 10, is selected
                // initially. Because the event skip is on, this selection does not start a load.
                var pageSizeList = new List<int>();
                pageSizeList.Add(10);
                pageSizeList.Add(100);
                PageSizeListItems = new ObservableCollection<int>(pageSizeList);
                // 初期表示
                SelectedPageSize = pageSizeList[0];
                #endregion

                #region コマンド

                // First and Previous share CanNavigatePrevious, and Last and Next share
                // CanNavigateNext, so each pair is enabled and disabled together.
                FirstPageCommand = new RelayCommand(FirstPage, CanNavigatePrevious);
                LastPageCommand = new RelayCommand(LastPage, CanNavigateNext);
                PreviousPageCommand = new RelayCommand(PreviousPage, CanNavigatePrevious);
                NextPageCommand = new RelayCommand(NextPage, CanNavigateNext);
                UpdateCommand = new RelayCommand(Update, CanUpdate);
                // The toggle command is always executable. ToggleAllSelection filters what it
                // receives itself.
                ToggleAllSelectionCommand = new GenericRelayCommand<object>((obj) => ToggleAllSelection(obj), (obj) => true);



                #endregion

                #region 初期一覧表示
                // 一覧表示
                LoadData();
                #endregion

            }
            catch
            {
                // The exception is rethrown unchanged. The finally block still clears _eventSkip,
                // so later page-size and filter changes reload as usual.
                throw;
            }
            finally
            {
                // コンボボックスのイベント通知を許可
                _eventSkip = false;
            }
        }
        #endregion

        public void SetSize(double width, double height)
        {
            // Example: SetSize(800, 600) gives a minimum column width of 200 and a maximum row
            // height of 450. Any height below about 106.7 yields a value under 80, which
            // RowMaxHeight raises to 80.
            ColumnMinWidth = width * 0.25;
            RowMaxHeight = height * 0.75;
        }
        #region 一覧表示
        /// <summary>
        /// メッセージ一覧表示
        /// </summary>
        public async void LoadData(bool skipCacheCheckedInfo = false)
        {
            // This code runs synchronously up to the first await. The banner is cleared and
            // IsLoading is raised before the caller regains control, so the commands are disabled
            // for the whole load.
            _info.Clear();
            IsLoading = true;
            try
            {
                #region リソース表示名取得
                // 非表示表示メッセージ一覧ボタンのときは別ボタン表示させるため、リソースを切り替え
                String resouceKey = ShowOnlyHidden ? "FRM_RCVMSG_BTN_UPDATE_HIDDEN" : "FRM_RCVMSG_BTN_UPDATE";
                // The update button's caption is replaced through an application-wide resource
                // entry. The hidden-list caption is used while ShowOnlyHidden is set.
                Application.Current.Resources["FRM_RCVMSG_BTN_UPDATE_NAME"] = ResourceService.GetResource(resouceKey);
                #endregion
                // ユーザ情報取得
                AuthMgr.Entity.Dto.UserDTO userDTO = DeskTopTimerecorder.Utility.CommonUtility.sidToUserDTO(WindowsIdentity.GetCurrent().User.ToString());
                // If no user matches the current SID, an error banner is shown and nothing is
                // queried. The finally block still sets IsLoading back to false.
                if (userDTO == null)
                {
                    // データ取得に失敗しました。
                    _info.SetErr(ResourceService.GetResource("ERR_MSG_00001"));
                    return;
                }
                // The company id is refreshed on every load. GetData and GetTotalPageCount,
                // including the call from LastPage, use the value from the most recent load.
                _siteid = userDTO.CompanyId;
                // The query, the restoring of marks and the page count run on a thread-pool
                // thread. An exception inside propagates through the await to the outer catch,
                // which shows it in a message box.
                await Task.Run(() =>
                {
                    try
                    {
                        // ProgressRingの表示
                        _progress.Show();

                        // 画面入力値を保持
                        if (!skipCacheCheckedInfo)
                        {
                            // Callers pass true right after clearing the marks, after a filter
                            // change or an update. This keeps the rows still on screen from being
                            // saved back into the emptied dictionary.
                            CacheCheckedInfo();
                        }

                        // メッセージ情報一覧取得
                        var model = new MessageDataModel();
                        // GetData receives the zero-based page index and page size, together with
                        // the company id, SID and filter.
                        ObservableCollection<InfoMessage> items = new ObservableCollection<InfoMessage>(model.GetData(_currentPageIndex, _pageSize, _siteid, _sid, ShowOnlyHidden));
                        // チェック済み情報に更新
                        RestoreCheckedInfo(items);

                        // Marks are applied before the collection is published, so the bound rows
                        // appear with their cached state.
                        MessageListItem = items;

                        // 総ページ数を取得
                        _totalPageCount = this.GetTotalPageCount();
                        // ページ番号
                        if (_totalPageCount == 0)
                        {
                            // 0件の場合
                            PageInformation = String.Format("{0}/{1}", _currentPageIndex, _totalPageCount);
                        }
                        else
                        {
                            // The display is one-based. Index 2 of 5 pages shows "3/5". With no
                            // messages, index 0 is shown as "0/0" rather than "1/0".
                            PageInformation = String.Format("{0}/{1}", _currentPageIndex + 1, _totalPageCount);
                        }

                        KickScroll = Scroll.ToTop;
                    }
                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        // The progress ring is hidden whether the query succeeds or throws.
                        _progress.Hide();
                    }
                });
            }
            catch (Exception ex)
            {
                // Load failures are reported in a message box owned by the main window and are not
                // rethrown, because LoadData is async void.
                var window = Application.Current.MainWindow;
                ExceptionMessageBox.Show(ex, window);
            }
            finally
            {
                // Runs on every path, including the early return when no user is found. This
                // re-enables the commands.
                IsLoading = false;
            }
        }
        #endregion

        #region 通知処理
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


        #region データ（ビューモデル）変更時の制御
        /// <summary>
        /// ページサイズ変更時
        /// </summary>
        private void OnSeletedPageSizeChanged()
        {
            // The index is reset because the old one may not exist under the new size. Example:
            // with 45 messages, index 4 is the last of 5 pages at size 10, but size 100 gives only
            // 1 page.
            try
            {
                // ページ番号初期化
                _currentPageIndex = 0;
                // メッセージ一覧表示
                LoadData();
            }
            catch (Exception ex)
            {
                var window = Application.Current.MainWindow;
                ExceptionMessageBox.Show(ex, window);
            }
        }

        /// <summary>
        /// 非表示のみ表示チェックボックスチェック
        /// </summary>
        private void OnCheckedShowOnlyHiddenChanged()
        {
            // Stored marks are dropped because the filter changes what a stored value means:
            // CacheCheckedInfo inverts it in the hidden-only list. LoadData(true) keeps the old
            // list from being cached back.
            try
            {
                // ページ番号初期化
                _currentPageIndex = 0;

                // 条件が変更されたので、チェック情報も初期化
                _checkedItemList.Clear();

                // メッセージ一覧表示
                LoadData(true);
            }
            catch (Exception ex)
            {
                var window = Application.Current.MainWindow;
                ExceptionMessageBox.Show(ex, window);
            }
        }

        /// <summary>
        /// 選択アイテム変更時
        /// </summary>
        private void OnSelectedItemChanged()
        {
            try
            {
                // タイトルと本文
                MessageTitle = _selectedItem == null ? String.Empty : _selectedItem.Title;
                MessageBody = _selectedItem == null ? String.Empty : _selectedItem.Body;

                #region 未読既読制御（新着→既読にする）
                // A new message is flagged as read locally, then persisted through UpdateNewFlag
                // on the calling thread. Selecting it again later does nothing here, because IsNew
                // is then false.
                if (_selectedItem != null && _selectedItem.IsNew == true) {
                    _selectedItem.IsNew = false;
                    var dataModel = new MessageDataModel();
                    dataModel.UpdateNewFlag(_selectedItem);
                }
                #endregion

            }
            catch (Exception ex)
            {
                var window = Application.Current.MainWindow;
                ExceptionMessageBox.Show(ex, window);
            }
        }
        #endregion

        #region リストビューアイテム制御
        /// <summary>
        /// 次のページへ移動可否
        /// </summary>
        /// <returns></returns>
        private bool CanNavigateNext()
        {
            // Example: at index 1 of 3 pages, 2 < 3, so Next and Last are enabled; at index 2 they
            // are disabled. With 0 pages, 1 < 0 fails.
            return !_isLoading && (_currentPageIndex + 1 < _totalPageCount);
        }

        /// <summary>
        /// 次のページへ移動
        /// </summary>
        private void NextPage()
        {
            // The index moves before LoadData reads it. The command's CanNavigateNext keeps the
            // index within the page count.
            try
            {
                // ページ番号+1
                _currentPageIndex++;
                // 一覧データ取得
                LoadData();
            }
            catch (Exception ex)
            {
                var window = Application.Current.MainWindow;
                ExceptionMessageBox.Show(ex, window);
            }
        }

        /// <summary>
        /// 前のページへ移動可否
        /// </summary>
        /// <returns></returns>
        private bool CanNavigatePrevious()
        {
            // Enabled for any index above 0 while no load is running.
            return !_isLoading && (_currentPageIndex - 1 >= 0);
        }

        /// <summary>
        /// 前のページへ移動
        /// </summary>
        private void PreviousPage()
        {
            try
            {
                // ページ番号-1
                _currentPageIndex--;
                // 一覧データ取得
                LoadData();
            }
            catch (Exception ex)
            {
                var window = Application.Current.MainWindow;
                ExceptionMessageBox.Show(ex, window);
            }
        }

        /// <summary>
        /// 最初のページへ移動
        /// </summary>
        private void FirstPage()
        {
            try
            {
                // ページ番号を最初に
                _currentPageIndex = 0;
                // 一覧データ取得
                LoadData();
            }
            catch (Exception ex)
            {
                var window = Application.Current.MainWindow;
                ExceptionMessageBox.Show(ex, window);
            }
        }

        /// <summary>
        /// 最後のページへ移動
        /// </summary>
        private void LastPage()
        {
            try
            {
                // ページ番号を最後に
                // 総ページ数-1(LoadData()で使うカレントページはインデックスのため0開始)
                var position = GetTotalPageCount();
                // The count is queried again rather than read from _totalPageCount, so messages
                // added since the last load are counted. Example: 23 messages at 10 per page gives
                // 3 pages and index 2. With 0 pages the index stays 0 instead of becoming -1.
                if(position > 0)
                {
                    position--;
                }
                _currentPageIndex = position;
                // 一覧データ取得
                LoadData();
            }
            catch (Exception ex)
            {
                var window = Application.Current.MainWindow;
                ExceptionMessageBox.Show(ex, window);
            }
        }

        /// <summary>
        /// 全選択・解除
        /// </summary>
        private void ToggleAllSelection(object obj)
        {
            try
            {
                // 選択アイテムが存在しない場合は何も処理を行わない
                if (_selectedItems == null)
                {
                    return;
                }

                // CheckBox以外のコントロールからのコールバック時は何も処理を行わない
                if (!(obj is CheckBox))
            {
                return;
            }

                if (_selectedItems != null)
                {
                    // 選択アイテム数をカウント
                    int count = 0;
                    // IEnumerable exposes no count, so the selected items are counted by
                    // enumerating them.
                    foreach (var item in _selectedItems)
                    {
                        count++;
                    }

                    // 選択アイテムが１つ以下はリセット
                    if (count <= 1)
                    {
                        // 全てリセット
                        foreach (var item in MessageListItem)
                        {
                            // When one row or none is selected, IsSelected is reset on every row
                            // of the current page, not only on the selected rows.
                            item.IsSelected = false;
                        }
                        // 選択クリア
                        _selectedItem = null;
                        // The fields are set directly, so no PropertyChanged is raised and
                        // OnSelectedItemChanged does not run. MessageTitle and MessageBody keep
                        // showing the last selected message.
                        _selectedItems = null;
                        return;
                    }

                    // CheckBoxの値を選択中の項目全てに設定する
                    var value = ((CheckBox)obj).IsChecked.Value;
                    // With two or more rows selected, each selected InfoMessage takes the
                    // checkbox's IsChecked value as its Hidden mark, and items of other types are
                    // skipped. An indeterminate checkbox makes .Value throw, which the catch
                    // reports.
                    foreach (var item in _selectedItems)
                    {
                        var mark = item as InfoMessage;
                        if (mark != null)
                        { 
                            mark.Hidden = value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var window = Application.Current.MainWindow;
                ExceptionMessageBox.Show(ex, window);
            }
        }
        #endregion

        #region メッセージ表示状態更新制御

        private bool CanUpdate()
        {
            // At least one row must be on the current page. Whether any marks exist is checked
            // inside Update.
            return !_isLoading && (MessageListItem != null && MessageListItem.Count > 0);
        }       

        private async void Update()
        {
            try
            {
                // チェック情報を更新
                CacheCheckedInfo();

                // The current page's marks were just merged with those kept from earlier pages. If
                // none remain, an info banner is shown and nothing is written.
                if (_checkedItemList.Count <= 0)
                {
                    // "更新対象がありません。"
                    _info.SetInfo(ResourceService.GetResource("WARN_MSG_00001"));
                    return;
                }

                // ProgressRingの表示
                _progress.Show();

                // RunUpdate runs on a worker thread while this method awaits, so the UI thread
                // stays free.
                var value = await Task.Run<int>(() =>
                {
                    return this.RunUpdate();
                });

                // A result of 0 leaves the list and marks as they are and shows no message. On
                // success, LoadData clears the banner synchronously before its first await, so the
                // count message set right after it stays visible.
                if (value > 0)
                {
                    // ページ番号初期化
                    _currentPageIndex = 0;
                    // 条件が変更されたので、チェック情報も初期化
                    _checkedItemList.Clear();

                    // メッセージ一覧表示
                    LoadData(true);
                    // "一覧を更新しました。件数={0}"
                    _info.SetInfo(String.Format(ResourceService.GetResource("INFO_MSG_00001"), value));
                }
            }
            catch (Exception ex)
            {
                var window = Application.Current.MainWindow;
                ExceptionMessageBox.Show(ex, window);
            }
            finally
            {
                // Runs on every path, including the early return when there are no marks.
                _progress.Hide();
            }
        }
        private int RunUpdate()
        {
            List<InfoMessage> items = new List<InfoMessage>();
            foreach (var key in _checkedItemList.Keys)
            {
                // Each stored id becomes an InfoMessage carrying only the Id and the stored value
                // as Hidden. Update checks whether the count returned below is above 0 and shows
                // it in the success message.
                items.Add(new InfoMessage() { Id = key, Hidden = _checkedItemList[key] });
            }

            var model = new MessageDataModel();
            return model.UpdateHiddenFlag(items);
        }
        #endregion

        #region メッセージリストボックス制御
        /// <summary>
        /// ページサイズ値変更
        /// </summary>
        private void PageSize()
        {
            try
            {
                LoadData();
            }
            catch (Exception ex)
            {
                var window = Application.Current.MainWindow;
                ExceptionMessageBox.Show(ex, window);
            }
        }
        #endregion


        #region メッセージリストボックス制御
        /// <summary>
        /// メッセージ更新前の画面表示を変数に退避
        /// </summary>
        private void CacheCheckedInfo()
        {
            // Nothing is saved before the first list has been assigned.
            if(MessageListItem == null)
            {
                return;
            }

            foreach (var item in MessageListItem)
            {
                // チェックしていない場合
                // ・辞書情報から削除
                if (!item.Hidden)
                {
                    // Removing unmarked rows means that unchecking a row on a revisited page
                    // undoes the mark saved there earlier.
                    if (_checkedItemList.ContainsKey(item.Id))
                    {
                        _checkedItemList.Remove(item.Id);
                    }
                    continue;
                }

                // 非表示メッセージ一覧のときは、既存状態を反転
                if (!_showOnlyHidden)
                {
                    // In the normal list a marked row is stored as true. Example: row 42 with
                    // Hidden true gives _checkedItemList[42] = true, which RunUpdate writes back
                    // as Hidden = true.
                    _checkedItemList[item.Id] = item.Hidden;
                }
                else
                {
                    // In the hidden-only list the same marked row is stored as false. RunUpdate
                    // then writes Hidden = false for it, and RestoreCheckedInfo inverts it back to
                    // a checked row.
                    _checkedItemList[item.Id] = !item.Hidden;
                }
            }
        }

        /// <summary>
        /// メッセージ一覧表示後、退避した情報再表示
        /// </summary>
        /// <param name="items">メッセージ一覧</param>
        private void RestoreCheckedInfo(ObservableCollection< InfoMessage> items)
        {
            // Rows whose Id has no entry keep the Hidden value returned by GetData. In the
            // hidden-only list the entry is stored inverted, so it is inverted back here.
            if (items == null || _checkedItemList.Count == 0)
            {
                // There is nothing to apply without a page or without stored marks.
                return;
            }

            foreach (var item in items)
            {
                if (_checkedItemList.ContainsKey(item.Id))
                {
                    item.Hidden = _showOnlyHidden ? !_checkedItemList[item.Id] : _checkedItemList[item.Id];
                }
            }
        }

        /// <summary>
        /// 総ページ数取得
        /// </summary>
        /// <returns></returns>
        private int GetTotalPageCount()
        {
            // メッセージ情報取得
            var model = new MessageDataModel();
            // Uses the company id from the most recent load, with the SID and the current filter.
            long allcount = model.GetTotalCount(_siteid, _sid, this.ShowOnlyHidden);
            // The decimal division keeps the fraction so that Ceiling rounds a partial page up.
            // Example: 23 messages at 10 per page gives 2.3, so 3 pages. 0 messages gives 0 pages.
            return (int)Math.Ceiling((decimal)allcount / this._pageSize);
        }

        #endregion
    }
}

/*
 * Holds one ObservableCollection as DataSource; assigning it raises no change notification itself.
 */
using System.Collections.ObjectModel;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.Collections
{
    /// <summary>
    /// 画面に結び付ける一覧（差し替えはビューモデルが変更通知する）
    /// </summary>
    public class ObservableCollectionBinding<T>
    {
        public ObservableCollection<T> DataSource { get; set; }
    }
}

/*
 * Attached property that pushes a list's selected items to a binding. A class handler sees
 * SelectionChanged for every ListBox, including derived controls such as ListView, and writes a
 * new list only to ListBoxes where the property is data-bound.
 */
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.Behavior
{
    /// <summary>
    /// 一覧の選択アイテム（複数）をビューモデルへ渡す添付プロパティ
    /// （Mode=OneWayToSource でバインドする。選択が変わるたびに新しい一覧を渡す）。
    /// </summary>
    public static class SelectedItemsBehavior
    {
        public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.RegisterAttached(
            "SelectedItems", typeof(IEnumerable), typeof(SelectedItemsBehavior), new PropertyMetadata(null));

        static SelectedItemsBehavior()
        {
            // The handler is registered once, in the static constructor, which runs when the type
            // is first used, for example when XAML sets the property.
            EventManager.RegisterClassHandler(typeof(ListBox), Selector.SelectionChangedEvent, new SelectionChangedEventHandler(OnSelectionChanged));
        }

        public static IEnumerable GetSelectedItems(DependencyObject element) => (IEnumerable)element.GetValue(SelectedItemsProperty);

        public static void SetSelectedItems(DependencyObject element, IEnumerable value) => element.SetValue(SelectedItemsProperty, value);

        private static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Lists without a binding on this property are left untouched.
            if (sender is ListBox list && BindingOperations.IsDataBound(list, SelectedItemsProperty))
            {
                // A new List copy each time means the binding always sees a changed reference, and
                // later selection changes do not alter an earlier list.
                SetSelectedItems(list, list.SelectedItems.Cast<object>().ToList());
            }
        }
    }
}

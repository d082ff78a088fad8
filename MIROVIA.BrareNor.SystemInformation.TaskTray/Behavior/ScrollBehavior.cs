/*
 * Attached property that scrolls a list's inner ScrollViewer to the top. Setting it to ToTop
 * scrolls at once. A TargetUpdated handler repeats the scroll when a binding pushes the same value
 * again, which the change callback alone would not see.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.Behavior
{
    /// <summary>
    /// 一覧をスクロールさせる添付プロパティ。同じ値が再設定された場合も、バインディングに
    /// NotifyOnTargetUpdated=True を指定すればスクロールする。
    /// </summary>
    public static class ScrollBehavior
    {
        public static readonly DependencyProperty ScrollProperty = DependencyProperty.RegisterAttached(
            "Scroll", typeof(Enum.Scroll), typeof(ScrollBehavior), new PropertyMetadata(Enum.Scroll.None, OnScrollChanged));

        public static Enum.Scroll GetScroll(DependencyObject element) => (Enum.Scroll)element.GetValue(ScrollProperty);

        public static void SetScroll(DependencyObject element, Enum.Scroll value) => element.SetValue(ScrollProperty, value);

        private static void OnScrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FrameworkElement element)) { return; }
            // Removing before adding keeps at most one handler per element, even when the value
            // changes many times.
            element.TargetUpdated -= OnTargetUpdated;
            element.TargetUpdated += OnTargetUpdated;
            Apply(element, (Enum.Scroll)e.NewValue);
        }

        private static void OnTargetUpdated(object sender, DataTransferEventArgs e)
        {
            // TargetUpdated fires for any binding on the element, so the property is checked
            // before scrolling.
            if (e.Property == ScrollProperty) { Apply((DependencyObject)sender, GetScroll((DependencyObject)sender)); }
        }

        private static void Apply(DependencyObject element, Enum.Scroll scroll)
        {
            // None does nothing. When no ScrollViewer is found, for example before the template is
            // applied, nothing happens either.
            if (scroll == Enum.Scroll.ToTop) { FindScrollViewer(element)?.ScrollToTop(); }
        }

        /// <summary>
        /// Depth-first search of the visual tree. It returns the element itself if it is a
        /// ScrollViewer, otherwise the first one found among its descendants, or null.
        /// </summary>
        private static ScrollViewer FindScrollViewer(DependencyObject element)
        {
            if (element is ScrollViewer viewer) { return viewer; }
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var found = FindScrollViewer(VisualTreeHelper.GetChild(element, i));
                if (found != null) { return found; }
            }
            return null;
        }
    }
}

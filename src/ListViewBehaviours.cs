using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Attached properties that mirror a ListView's multi-selection into a bound IList and a bool.
    /// Setting SelectedItems to a list hooks one static SelectionChanged handler. On each change,
    /// that handler refills the list in place and updates HasSelection.
    /// </summary>
    public static class ListViewBehaviours
    {
        /// <summary>
        /// Defaults to null; each change runs OnSelectedItemsChanged to rewire the handler.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.RegisterAttached("SelectedItems", typeof(IList), typeof(ListViewBehaviours),
                                                 new FrameworkPropertyMetadata(null, OnSelectedItemsChanged));

        /// <summary>
        /// Defaults to false and binds two-way unless a binding says otherwise.
        /// </summary>
        public static readonly DependencyProperty HasSelectionProperty =
            DependencyProperty.RegisterAttached("HasSelection", typeof(bool), typeof(ListViewBehaviours),
                                                 new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static IList GetSelectedItems(DependencyObject obj)
        {
            return (IList)obj.GetValue(SelectedItemsProperty);
        }

        public static void SetSelectedItems(DependencyObject obj, IList value)
        {
            obj.SetValue(SelectedItemsProperty, value);
        }


        public static bool GetHasSelection(DependencyObject obj)
        {
            return (bool)obj.GetValue(HasSelectionProperty);
        }

        public static void SetHasSelection(DependencyObject obj, bool value)
        {
            obj.SetValue(HasSelectionProperty, value);
        }

        /// <summary>
        /// Unsubscribes first so assigning a list repeatedly never adds the handler twice. Setting
        /// null leaves the view unsubscribed, and non-ListView targets are ignored.
        /// </summary>
        private static void OnSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ListView listView)
            {
                listView.SelectionChanged -= ListView_SelectionChanged;

                if (e.NewValue is IList observableList)
                {
                    listView.SelectionChanged += ListView_SelectionChanged;
                }
            }
        }

        /// <summary>
        /// The bound list is cleared and refilled rather than replaced, so whoever holds that list
        /// instance sees the current selection in the view's order.
        /// </summary>
        private static void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListView listView)
            {
                IList boundList = GetSelectedItems(listView);
                if (boundList != null)
                {
                    boundList.Clear();
                    foreach (var item in listView.SelectedItems)
                    {
                        boundList.Add(item);
                    }
                }

                // Pushed to the view model (the property binds two-way by default), which drives
                // whether OK is enabled.
                SetHasSelection(listView, listView.SelectedItems.Count > 0);
            }
        }
    }
}

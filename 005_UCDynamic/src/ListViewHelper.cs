/*
 * Walks a ListView's visual tree to find its ListViewItem containers and sets one dependency
 * property on each of them. FindChildrenOfType goes depth-first through VisualTreeHelper children
 * and yields each match without looking inside it. Results are produced lazily, and only items
 * that already exist as visuals are found.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace UC_Dynamic
{
    /// <summary>
    /// ListView的元素捲軸控制與設置
    /// </summary>
    internal static class ListViewHelper
    {
        internal static void SetListViewItemAutomationProperties(ListView listView, DependencyProperty dp, object value)
        {
            try
            {
                // A null or empty list is skipped. Any exception during the walk or the updates is
                // swallowed, so items already visited keep their new value.
                if (listView != null && listView.Items != null && listView.Items.Count > 0)
                {
                    foreach (var tmpLVItem in GetListViewItemsFromList(listView))
                    {
                        tmpLVItem.SetValue(dp, value);
                    }
                }
            }
            catch (Exception) { }
        }

        internal static IEnumerable<ListViewItem> GetListViewItemsFromList(ListView lv)
        {
            return FindChildrenOfType<ListViewItem>(lv);
        }

        internal static IEnumerable<T> FindChildrenOfType<T>(this DependencyObject ob) where T : class
        {
            foreach (DependencyObject child in GetChildren(ob))
            {
                // On a match the search stops going deeper along that branch. Otherwise it
                // recurses into the child.
                T tchild = child as T;

                if (tchild != null)
                    yield return tchild;
                else
                    foreach (T rchild in FindChildrenOfType<T>(child))
                        yield return rchild;
            }
        }

        #region >-----------------

        internal static IEnumerable<DependencyObject> GetChildren(this DependencyObject ob)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(ob);
            for (int i = 0; i < childCount; i++)
                yield return VisualTreeHelper.GetChild(ob, i);
        }

        #endregion
    }

}

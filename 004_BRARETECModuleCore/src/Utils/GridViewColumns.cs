/*
 * Attached properties for a ListView with a GridView. Columns flagged StarSized share whatever
 * width the fixed columns leave, and a column cannot be dragged narrower than its MinWidth.
 * Setting CalculateStarSizedColumns to true either sizes the columns at once or waits for Loaded.
 * The Loaded handler recalculates on every SizeChanged and attaches drag handlers to the header
 * thumbs. The Unloaded handler removes those handlers and re-arms Loaded so everything is attached
 * again when the list returns.
 */
using Druid.MVVM.WPF4.Extensions;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BRARETEC.Module.Core.Utils
{
    public class GridViewColumns
    {
        /// <summary>
        /// Read from each GridViewColumn in CalculateColumnWidths, so this flag is set on columns.
        /// </summary>
        public static readonly DependencyProperty StarSizedProperty =
            DependencyProperty.RegisterAttached("StarSized", typeof(bool),
                typeof(GridViewColumns), new PropertyMetadata(false));

        /// <summary>
        /// Set on a column header for one column, or on the ListView to apply to every header that
        /// has no value of its own.
        /// </summary>
        public static readonly DependencyProperty MinWidthProperty =
            DependencyProperty.RegisterAttached("MinWidth", typeof(double),
                typeof(GridViewColumns), new PropertyMetadata(0.0));

        /// <summary>
        /// The entry point: only a change to true on a ListView triggers any work.
        /// </summary>
        public static readonly DependencyProperty CalculateStarSizedColumnsProperty =
            DependencyProperty.RegisterAttached("CalculateStarSizedColumns",
                typeof(bool), typeof(GridViewColumns),
                new PropertyMetadata(false, OnCalculateStarSizedColumnsChanged));

        /// <summary>
        /// Reserved in addition to the vertical scrollbar width when dividing space among star
        /// columns.
        /// </summary>
        private const int PADDING = 8;

        /// <summary>
        /// Only headers whose MinWidth is still 0 take the list value, so per-header values win. A
        /// negative value or a null list does nothing.
        /// </summary>
        public static void SetMinWidthOnAllColumns(ListView list, double minWidth)
        {
            if (minWidth >= 0 && list != null)
            {
                // set the min-width on all existing columns irrespective of whether it's a star-sized column or not
                foreach (GridViewColumnHeader columnHeader in VisualTreeUtils.GetVisualChildren<GridViewColumnHeader>(list))
                {
                    if (GetMinWidth(columnHeader) == 0)
                    {
                        GridViewColumns.SetMinWidth(columnHeader, minWidth);
                    }
                }
            }
        }

        public static bool GetStarSized(DependencyObject obj)
        {
            return (bool)obj.GetValue(StarSizedProperty);
        }

        public static void SetStarSized(DependencyObject obj, bool value)
        {
            obj.SetValue(StarSizedProperty, value);
        }

        public static double GetMinWidth(DependencyObject obj)
        {
            return (double)obj.GetValue(MinWidthProperty);
        }

        public static void SetMinWidth(DependencyObject obj, double value)
        {
            obj.SetValue(MinWidthProperty, value);
        }

        public static bool GetCalculateStarSizedColumns(DependencyObject obj)
        {
            return (bool)obj.GetValue(CalculateStarSizedColumnsProperty);
        }

        public static void SetCalculateStarSizedColumns(DependencyObject obj, bool value)
        {
            obj.SetValue(CalculateStarSizedColumnsProperty, value);
        }

        private static void GridViewColumns_SizeChanged(object sender,
                                                        SizeChangedEventArgs e)
        {
            CalculateColumnWidths(sender as ListView);
        }

        private static void OnCalculateStarSizedColumnsChanged(
                DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Setting the property back to false detaches nothing.
            if ((bool)e.NewValue)
            {
                ListView list = d as ListView;

                // In this branch the columns are sized once, and no Loaded, Unloaded or
                // SizeChanged handlers are attached here.
                if (list.View is GridView)
                {
                    // We can call CalculateColumnWidths right now.
                    CalculateColumnWidths(list);
                }
                else
                {
                    // The ListView's view isn't available yet.  
                    // Postpone the call.
                    list.Loaded -= list_Loaded;
                    // Removing each handler before adding it keeps a single subscription when the
                    // property is set more than once.
                    list.Unloaded -= list_unLoaded;
                    list.Loaded += list_Loaded;
                    list.Unloaded += list_unLoaded;
                }
            }
        }

        /// <summary>
        /// The headers and their thumbs exist in the visual tree only after loading, so hooking
        /// happens here. CalculateColumnWidths also removes this Loaded handler, so it runs once
        /// per load until Unloaded re-adds it.
        /// </summary>
        private static void list_Loaded(object sender, RoutedEventArgs e)
        {
            var list = sender as ListView;
            CalculateColumnWidths(list);
            list.SizeChanged += GridViewColumns_SizeChanged;
            HookColumns(list);
            var minWidth = GetMinWidth(list);
            // A list-level MinWidth is copied onto the headers after they have been hooked.
            // HookColumns already checks the list value, so those thumbs are hooked either way.
            if (minWidth > 0)
            {
                GridViewColumns.SetMinWidthOnAllColumns(list, minWidth);
            }
        }

        /// <summary>
        /// Detaches the drag and size handlers and re-arms Loaded, so list_Loaded restores
        /// everything if the list is shown again.
        /// </summary>
        private static void list_unLoaded(object sender, RoutedEventArgs e)
        {
            var list = sender as ListView;
            UnHookColumns(list);
            if (list != null)
            {
                // Loaded hooks everything up again when the list comes back.
                list.SizeChanged -= GridViewColumns_SizeChanged;
                list.Loaded -= list_Loaded;
                list.Loaded += list_Loaded;
            }
        }

        private static void HookColumns(ListView list)
        {
            if (list != null)
            {
                foreach (GridViewColumnHeader columnHeader in VisualTreeUtils.GetVisualChildren<GridViewColumnHeader>(list))
                {
                    // Only thumbs that have a minimum to enforce, from the header or from the
                    // list, get a drag handler.
                    if (GetMinWidth(columnHeader) > 0 || GetMinWidth((list)) > 0)
                    {
                        var thumb = columnHeader.FindVisualChild<Thumb>();
                        if (thumb != null)
                        {
                            // Passing true means the handler runs even after the Thumb has already
                            // marked the drag event handled.
                            thumb.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(thumb_DragDelta), true);
                        }
                    }
                }
            }
        }
        private static void UnHookColumns(ListView list)
        {
            if (list != null)
            {
                foreach (GridViewColumnHeader columnHeader in VisualTreeUtils.GetVisualChildren<GridViewColumnHeader>(list))
                {
                    if (GetMinWidth(columnHeader) > 0 || GetMinWidth((list)) > 0)
                    {
                        var thumb = columnHeader.FindVisualChild<Thumb>();
                        if (thumb != null)
                        {
                            // A newly created delegate still removes the earlier one, because
                            // delegates compare equal by target and method.
                            thumb.RemoveHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(thumb_DragDelta));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the header's own MinWidth is read, so a list-level minimum works only after
        /// SetMinWidthOnAllColumns has copied it down. For example, with MinWidth 60 and a drag to
        /// 45, the width snaps back to 60 and the event is marked handled.
        /// </summary>
        private static void thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            Thumb thumb = e.OriginalSource as Thumb;
            if (thumb != null)
            {
                GridViewColumnHeader header = thumb.TemplatedParent as GridViewColumnHeader;
                if (header != null)
                {
                    double minWidth = GetMinWidth(header);
                    if (minWidth > 0 && header.Column.ActualWidth < minWidth)
                    {
                        header.Column.Width = minWidth;
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Fixed columns count at their ActualWidth. For example: list width 600, fixed columns 100
        /// and 150, padding 8 plus a 17-pixel scrollbar. Two star columns then each get (600 - 250
        /// - 25) / 2 = 162.5.
        /// </summary>
        public static void CalculateColumnWidths(ListView list)
        {
            if (list == null || (list != null && !(list.View is GridView)))
            {
                // There are no columns to measure
                return;
            }

            // Set the fixed-size columns and collect the star-sized columns.
            GridView grid = list.View as GridView;
            double availableWidth = (double)list.GetValue(ListView.ActualWidthProperty);
            double fixedSpace = 0;
            List<GridViewColumn> starSizedColumns = new List<GridViewColumn>();
            foreach (GridViewColumn column in grid.Columns)
            {
                if ((bool)column.GetValue(GridViewColumns.StarSizedProperty))
                {
                    starSizedColumns.Add(column);
                }
                else
                {
                    fixedSpace += column.ActualWidth;
                }
            }
            // Calculate and set the star-sized columns.
            if (starSizedColumns.Count > 0)
            {
                ScrollViewer scrollViewer = list.FindVisualChild<ScrollViewer>();
                double padding = PADDING;
                // Consider the vertical scrollbar
                padding += SystemParameters.VerticalScrollBarWidth;

                double widthAvailablePerColumn = (availableWidth - fixedSpace - padding) / starSizedColumns.Count;
                // only apply the widths if there is reasonable width for each column.
                if (widthAvailablePerColumn > 1)
                {
                    foreach (GridViewColumn column in starSizedColumns)
                    {
                        column.Width = widthAvailablePerColumn;
                    }
                }
            }
            // Every calculation, including those triggered by SizeChanged, drops the Loaded
            // subscription; only list_unLoaded adds it back.
            list.Loaded -= list_Loaded;
        }
    }
}

/*
 * Adds attached properties that turn GridView column header clicks on a ListView into sorting. One
 * routed Click handler is installed on the ListView by either AutoSort or Command. AutoSort
 * re-sorts the ListView's own items view and draws an adorner arrow on the header. Command swaps
 * the header's content template between ascending and descending application resources and passes
 * the column's property name to the command. Each property's callback leaves the handler alone
 * while the other is set, and headers are tied to data through GridViewColumnEx.ColumnInfo.
 * Initial glyphs come from the DataContext's InitialSortedColumn once the ListView has loaded, and
 * all handlers are removed on Unloaded and installed again when the ListView loads again.
 */
using BRARETEC.Module.Core.ViewModel;
using Druid.MVVM.WPF4.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace BRARETEC.Module.Core.Utils
{
    public class GridViewSort
    {
        #region Attached Properties

        #region Command

        /// <summary>
        /// Gets the command executed when a column header is clicked.
        /// </summary>
        public static ICommand GetCommand(DependencyObject obj)
        {
            return (ICommand)obj.GetValue(CommandProperty);
        }

        /// <summary>
        /// Sets the command executed when a column header is clicked.
        /// </summary>
        public static void SetCommand(DependencyObject obj, ICommand value)
        {
            obj.SetValue(CommandProperty, value);
        }

        /// <summary>
        /// Provides a customized sorting mechanism.
        /// </summary>
        public static readonly DependencyProperty CommandProperty =
          DependencyProperty.RegisterAttached(
            "Command",
            typeof(ICommand),
            typeof(GridViewSort),
            new UIPropertyMetadata(null,
              new PropertyChangedCallback(delegate (DependencyObject o, DependencyPropertyChangedEventArgs e) {
                  var listView = o as ItemsControl;
                  if (listView != null) {
                      // When AutoSort is on, the shared Click handler is already installed;
                      // ColumnHeader_Click checks the command before AutoSort, so with both set
                      // the command path still runs.
                      if (!GetAutoSort(listView)) // Don't change click handler if AutoSort enabled
                      {
                          // Only a change to null unhooks; replacing one command with another
                          // keeps the existing handler, which reads the command again on every
                          // click.
                          if (e.OldValue != null && e.NewValue == null) {
                              Unhook(listView as ListView);
                          }
                          // Only the first non-null command hooks, so the handler is added once
                          // per ListView rather than once per assignment.
                          if (e.OldValue == null && e.NewValue != null) {
                              listView.Unloaded += new RoutedEventHandler(listView_Unloaded);
                              listView.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ColumnHeader_Click));
                          }
                          // Headers exist in the visual tree only after loading, so the initial
                          // glyph is deferred to Loaded when the ListView is not loaded yet.
                          if (!listView.IsLoaded) {
                              listView.Loaded += new RoutedEventHandler(listView_Loaded);
                          }
                          else {
                              SetInitialSort(listView as ListView);
                          }
                      }
                  }
              })
            )
          );

        private static void listView_Loaded(object sender, RoutedEventArgs e)
        {
            ((ListView)sender).Loaded -= new RoutedEventHandler(listView_Loaded);
            SetInitialSort(sender as ListView);
        }

        /// <summary>
        /// Marks the header of the view model's InitialSortedColumn with the ascending or
        /// descending template. It does nothing unless the DataContext implements ISortedList, a
        /// column is set, a matching GridViewColumnEx header is found and both templates load.
        /// </summary>
        public static void SetInitialSort(ListView listView)
        {
            if (listView is not null && listView.DataContext is ISortedList)
            {
                ColumnInfo ci = ((ISortedList)listView.DataContext).InitialSortedColumn;
                if (ci is not null)
                {
                    GridViewColumnHeader header = null;

                    List<GridViewColumnHeader> headers = GetHeaders(listView);

                    if (headers is not null && headers.Count() > 0)
                    {
                        // Matches on ColumnInfo.PropertyName, so if several columns share a
                        // property name the first header found wins.
                        header = headers.Where(h => IsValidColumnHeader(h) && ((GridViewColumnEx)h.Column).ColumnInfo.PropertyName == ci.PropertyName).FirstOrDefault();

                        if (header is not null && LoadTemplates())
                        {
                            // Only the header's template changes; no items are sorted here.
                            header.ContentTemplate = ci.SortDirection == ListSortDirection.Ascending ?
                                    _ascendingHeaderDataTemplate : _descendingHeaderDataTemplate;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only for headers whose column is a GridViewColumnEx carrying a ColumnInfo; a header
        /// with no column fails the type test and is ignored.
        /// </summary>
        private static bool IsValidColumnHeader(GridViewColumnHeader header)
        {
            return header.Column is GridViewColumnEx && ((GridViewColumnEx)header.Column).ColumnInfo is not null;
        }

        #region AutoSort

        /// <summary>
        /// Gets the flag indicating if automatic sorting is enabled.
        /// </summary>
        public static bool GetAutoSort(DependencyObject obj)
        {
            return (bool)obj.GetValue(AutoSortProperty);
        }

        /// <summary>
        /// Sets the flag indicating if automatic sorting is enabled.
        /// </summary>
        public static void SetAutoSort(DependencyObject obj, bool value)
        {
            obj.SetValue(AutoSortProperty, value);
        }

        /// <summary>
        /// Determines if a ListView has automatic sorting enable when
        /// a GridViewColumnHeader is clicked.
        /// </summary>
        public static readonly DependencyProperty AutoSortProperty =
          DependencyProperty.RegisterAttached(
            "AutoSort",
            typeof(bool),
            typeof(GridViewSort),
            new UIPropertyMetadata(false,
              new PropertyChangedCallback(delegate (DependencyObject o, DependencyPropertyChangedEventArgs e) {
                  var listView = o as ListView;
                  if (listView != null) {
                      // With a command set, the handler is already installed and serves the
                      // command first, so AutoSort changes leave it untouched.
                      if (GetCommand(listView) == null) // Don't change click handler if a command is set
                      {
                          bool oldValue = (bool)e.OldValue, newValue = (bool)e.NewValue;
                          // Turning AutoSort off removes the click, Loaded and Unloaded handlers;
                          // turning it on adds the click and Unloaded handlers once.
                          if (oldValue && !newValue) {
                              Unhook(listView);
                          }
                          if (!oldValue && newValue) {
                              listView.Unloaded += new RoutedEventHandler(listView_Unloaded);
                              listView.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ColumnHeader_Click));
                          }
                      }
                  }
              })
            )
          );

        #endregion // AutoSort

        private static void listView_Unloaded(object sender, RoutedEventArgs e)
        {
            ListView listView = sender as ListView;
            Unhook(listView);
            if (listView is not null && (GetAutoSort(listView) || GetCommand(listView) != null))
            {
                listView.Loaded -= new RoutedEventHandler(listView_Reloaded);
                listView.Loaded += new RoutedEventHandler(listView_Reloaded);
            }
        }

        private static void listView_Reloaded(object sender, RoutedEventArgs e)
        {
            ListView listView = (ListView)sender;
            listView.Loaded -= new RoutedEventHandler(listView_Reloaded);
            if (GetAutoSort(listView) || GetCommand(listView) != null)
            {
                listView.RemoveHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ColumnHeader_Click));
                listView.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ColumnHeader_Click));
                listView.Unloaded -= new RoutedEventHandler(listView_Unloaded);
                listView.Unloaded += new RoutedEventHandler(listView_Unloaded);
            }
        }

        /// <summary>
        /// Un-Hooks the sorting events from the given ListView control
        /// </summary>
        /// <param name="listView">The ListView to Un-Hook the sorted events</param>
        public static void Unhook(ListView listView)
        {

            // Removal works with fresh delegate instances because delegates to the same static
            // method compare equal; removing a handler that was never added does nothing.
            if (listView is not null)
            {
                listView.RemoveHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ColumnHeader_Click));
                listView.Loaded -= new RoutedEventHandler(listView_Loaded);
                listView.Unloaded -= new RoutedEventHandler(listView_Unloaded);
            }
        }

        #endregion // Command

        #region ShowSortGlyph

        /// <summary>
        /// Determines if the sort glyph will be shown when a user changes sorting column.
        /// </summary>
        public static readonly DependencyProperty ShowSortGlyphProperty =
          DependencyProperty.RegisterAttached("ShowSortGlyph", typeof(bool), typeof(GridViewSort),
          new UIPropertyMetadata(true));

        /// <summary>
        /// Gets the flag indicating if sort glyphs are shown.
        /// </summary>
        public static bool GetShowSortGlyph(DependencyObject obj)
        {
            return (bool)obj.GetValue(ShowSortGlyphProperty);
        }

        /// <summary>
        /// Sets the flag indicating if sort glyphs are shown.
        /// </summary>
        public static void SetShowSortGlyph(DependencyObject obj, bool value)
        {
            obj.SetValue(ShowSortGlyphProperty, value);
        }

        #endregion // ShowSortGlyph

        #region SortGlyphAscending

        /// <summary>
        /// Defines the 'ascending' glyph used to indicated the sorting is in ascending order.
        /// </summary>
        public static readonly DependencyProperty SortGlyphAscendingProperty =
          DependencyProperty.RegisterAttached("SortGlyphAscending", typeof(ImageSource), typeof(GridViewSort),
          new UIPropertyMetadata(null));

        /// <summary>
        /// Gets the 'ascending' glyph used to indicated the sorting is in ascending order.
        /// </summary>
        public static ImageSource GetSortGlyphAscending(DependencyObject obj)
        {
            return (ImageSource)obj.GetValue(SortGlyphAscendingProperty);
        }

        /// <summary>
        /// Sets the 'ascending' glyph used to indicated the sorting is in ascending order.
        /// </summary>
        public static void SetSortGlyphAscending(DependencyObject obj, ImageSource value)
        {
            obj.SetValue(SortGlyphAscendingProperty, value);
        }

        #endregion // SortGlyphAscending

        #region SortGlyphDescending

        /// <summary>
        /// Defines the 'descending' glyph used to indicated the sorting is in descending order.
        /// </summary>
        public static readonly DependencyProperty SortGlyphDescendingProperty =
          DependencyProperty.RegisterAttached("SortGlyphDescending", typeof(ImageSource), typeof(GridViewSort),
          new UIPropertyMetadata(null));

        /// <summary>
        /// Gets the 'descending' glyph used to indicated the sorting is in descending order.
        /// </summary>
        public static ImageSource GetSortGlyphDescending(DependencyObject obj)
        {
            return (ImageSource)obj.GetValue(SortGlyphDescendingProperty);
        }

        /// <summary>
        /// Sets the 'descending' glyph used to indicated the sorting is in descending order.
        /// </summary>
        public static void SetSortGlyphDescending(DependencyObject obj, ImageSource value)
        {
            obj.SetValue(SortGlyphDescendingProperty, value);
        }

        #endregion // SortGlyphDescending

        #region SortedColumnHeader (Attached Property)

        /// <summary>
        /// This is a private attached property indicating the current column recieving the sort glyph.
        /// </summary>
        private static readonly DependencyProperty SortedColumnHeaderProperty =
            DependencyProperty.RegisterAttached(
                "SortedColumnHeader",
                typeof(GridViewColumnHeader),
                typeof(GridViewSort),
                new UIPropertyMetadata(null));

        /// <summary>
        /// Gets the 'sorted' column header.
        /// </summary>
        private static GridViewColumnHeader GetSortedColumnHeader(DependencyObject obj)
        {
            return (GridViewColumnHeader)obj.GetValue(SortedColumnHeaderProperty);
        }

        /// <summary>
        /// Sets the 'sorted' column header.
        /// </summary>
        private static void SetSortedColumnHeader(DependencyObject obj, GridViewColumnHeader value)
        {
            obj.SetValue(SortedColumnHeaderProperty, value);
        }

        #endregion // SortedColumnHeader

        #endregion // Attached Properties

        /// <summary>
        /// Static instance of the DataTemplate for the ascending header template.
        /// </summary>
        private static DataTemplate _ascendingHeaderDataTemplate = null;

        /// <summary>
        /// Static instance of the DataTemplate for the descending header template.
        /// </summary>
        private static DataTemplate _descendingHeaderDataTemplate = null;

        #region Header Clicked Event Handler

        /// <summary>
        /// Event handler for the GridViewColumnHeader.Click event. Either performs
        /// automatic sorting or executes the header click command. If automatic
        /// sorting is enabled for the given ListView, sorting is performed as follows:
        /// 
        ///     - If the column was not sorted -> sort ascending
        ///     - If the column was previously sorted ascending -> sort descending
        ///     - If the column was previously sorted descending -> sort ascending
        ///     
        /// If a command is attached to the ListView then the command parameter contains
        /// the property name of the column and the attached command is executed.
        /// 
        /// </summary>
        private static void ColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the element that raised Click; clicks from other buttons inside
            // the ListView also bubble here and are dropped by this cast.
            GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;

            if (header is not null && IsValidColumnHeader(header))
            {
                string sortBy = ((GridViewColumnEx)header.Column).ColumnInfo.PropertyName;

                if (!String.IsNullOrEmpty(sortBy))
                {
                    ListView listView = GetAncestor<ListView>(header);

                    if (listView is not null)
                    {
                        ICommand command = GetCommand(listView);

                        if (command is not null)
                        {
                            // The glyph flips only when the command accepts the property name, and
                            // before Execute, so the command runs with the header already
                            // switched.
                            if (command.CanExecute(sortBy))
                            {
                                ToggleHeaderSortGlyph(header);
                                command.Execute(sortBy);
                            }
                        }
                        else
                        {
                            if (GetAutoSort(listView)) // automatically sort
                            {
                                // listView.Items is the ListView's collection view, so the sort
                                // reorders what is shown without changing the source collection.
                                ApplySort(listView.Items, sortBy, listView, header);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Helper method to load templates used for ascending and descending header.
        /// Returns 'true' if both templates are found and are valid.
        /// </summary>
        private static bool LoadTemplates()
        {
            // Each template is looked up by key in the application resources and cached in a
            // static field shared by all ListViews; a missing one is looked up again on the next
            // call.
            if (_ascendingHeaderDataTemplate is null)
            {
                _ascendingHeaderDataTemplate = Application.Current.TryFindResource("AscendingListHeaderTemplate") as DataTemplate;
            }

            if (_descendingHeaderDataTemplate is null)
            {
                _descendingHeaderDataTemplate = Application.Current.TryFindResource("DescendingListHeaderTemplate") as DataTemplate;
            }

            // Both must exist, so a single missing resource disables template glyphs entirely.
            return _ascendingHeaderDataTemplate is not null && _descendingHeaderDataTemplate is not null;
        }

        /// <summary>
        /// Helper method to toggle the glyph used for the given
        /// header. Does nothing if both the load templates cannot be loaded.
        /// </summary>
        private static void ToggleHeaderSortGlyph(GridViewColumnHeader header)
        {
            if (header is null)
            {
                return;
            }

            if (!LoadTemplates())
            {
                return;
            }

            // Only headers currently carrying a template are collected; all but the clicked one
            // are cleared, so at most one header shows a glyph.
            List<GridViewColumnHeader> headers = GetTemplatedHeaders(GetAncestor<ListView>(header));

            headers.Remove(header);
            headers.ForEach(h => h.ContentTemplate = null);

            // Ascending flips to descending, while no template or the descending one becomes
            // ascending, so a newly clicked column starts ascending.
            if (header.ContentTemplate == _ascendingHeaderDataTemplate)
            {
                header.ContentTemplate = _descendingHeaderDataTemplate;
            }
            else
            {
                header.ContentTemplate = _ascendingHeaderDataTemplate;
            }
        }

        private static List<GridViewColumnHeader> GetHeaders(ListView listView)
        {
            return listView.GetVisualChildren<GridViewColumnHeader>().ToList();
        }

        private static List<GridViewColumnHeader> GetTemplatedHeaders(ListView listView)
        {
            return GetHeaders(listView).Where(c => c.ContentTemplate is not null).ToList();
        }

        #endregion

        /// <summary>
        /// Starts from the parent, so reference itself is never returned; returns null when the
        /// root is reached without finding a T.
        /// </summary>
        public static T GetAncestor<T>(DependencyObject reference) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(reference);
            while (parent is not null && !(parent is T))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            if (parent is not null)
            {
                return (T)parent;
            }
            else
            {
                return null;
            }
        }

        #region Helpers

        /// <summary>
        /// Applies sort, appending to existing sort description and
        /// toggling direction if necessary.
        /// </summary>
        public static void ApplySort(ICollectionView view, string propertyName, ListView listView, GridViewColumnHeader sortedColumnHeader)
        {
            // Only the first sort description is compared. Example: sorted by Name ascending,
            // clicking Name gives Name descending, while clicking Age gives Age ascending.
            ListSortDirection direction = ListSortDirection.Ascending;

            if (view.SortDescriptions.Count > 0)
            {
                SortDescription currentSort = view.SortDescriptions[0];

                if (currentSort.PropertyName == propertyName)
                {
                    if (currentSort.Direction == ListSortDirection.Ascending)
                    {
                        direction = ListSortDirection.Descending;
                    }
                    else
                    {
                        direction = ListSortDirection.Ascending;
                    }
                }

                // All descriptions are cleared, so the view sorts by one column at a time, and the
                // previous header's adorner is removed.
                view.SortDescriptions.Clear();

                // The private SortedColumnHeader property remembers which header received the last
                // glyph, which is how it is found again here.
                GridViewColumnHeader currentSortedColumnHeader = GetSortedColumnHeader(listView);

                if (currentSortedColumnHeader is not null)
                {
                    RemoveSortGlyph(currentSortedColumnHeader);
                }
            }

            // An empty property name leaves the view unsorted after the clear above.
            if (!String.IsNullOrEmpty(propertyName))
            {
                view.SortDescriptions.Add(new SortDescription(propertyName, direction));

                // The glyph is drawn only when ShowSortGlyph is true (its default); a null image
                // for the direction falls back to the drawn triangle in SortGlyphAdorner.
                if (GetShowSortGlyph(listView))
                {
                    AddSortGlyph(
                        sortedColumnHeader,
                        direction,
                        direction == ListSortDirection.Ascending ? GetSortGlyphAscending(listView) : GetSortGlyphDescending(listView));
                }

                // Recorded even when glyphs are hidden, so a later sort still finds and clears
                // this header.
                SetSortedColumnHeader(listView, sortedColumnHeader);
            }
        }

        /// <summary>
        /// Adds a sort glyph to the given GridViewColumnHeader using the
        /// given direction.
        /// </summary>
        private static void AddSortGlyph(GridViewColumnHeader columnHeader, ListSortDirection direction, ImageSource sortGlyph)
        {
            // Each sort adds a new adorner because its direction is fixed at construction; the
            // previous one has to be removed first, as ApplySort does.
            AdornerLayer.GetAdornerLayer(columnHeader).Add(
                new SortGlyphAdorner(columnHeader, direction, sortGlyph));
        }

        /// <summary>
        /// Removes any sort glyph that has been added to the current sorted
        /// column.
        /// </summary>
        private static void RemoveSortGlyph(GridViewColumnHeader columnHeader)
        {
            AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(columnHeader);
            // GetAdorners returns null when the element has none; only SortGlyphAdorner instances
            // are removed, leaving any other adorners on the header.
            Adorner[] toRemoveArr = adornerLayer.GetAdorners(columnHeader);
            if (toRemoveArr is not null)
            {
                foreach (var item in toRemoveArr)
                {
                    if (item is SortGlyphAdorner)
                    {
                        adornerLayer.Remove(item);
                    }
                }
            }
        }
        #endregion

        #region SortGlyphAdorner Class

        /// <summary>
        /// Helper class for drawing the sort glyph.
        /// </summary>
        private class SortGlyphAdorner : Adorner
        {
            #region Construction

            /// <summary>
            /// Draws on the header's adorner layer, reading the header's size at render time to
            /// place the arrow 13 pixels from its right edge.
            /// </summary>
            public SortGlyphAdorner(GridViewColumnHeader columnHeader, ListSortDirection direction, ImageSource sortGlyph)
                : base(columnHeader)
            {
                _columnHeader = columnHeader;
                _direction = direction;
                _sortGlyph = sortGlyph;
            }

            #endregion // Construction

            #region Methods

            /// <summary>
            /// Gets the default glyph to use when
            /// a sort glyph has not been provided.
            /// </summary>
            private Geometry GetDefaultGlyph()
            {
                // Example: a header 100 wide and 24 high gives x1 = 87, x2 = 97, x3 = 92, y1 = 9
                // and y2 = 14, a triangle 10 wide and 5 high.
                double x1 = _columnHeader.ActualWidth - 13;
                double x2 = x1 + 10;
                double x3 = x1 + 5;
                double y1 = _columnHeader.ActualHeight / 2 - 3;
                double y2 = y1 + 5;

                // Unswapped, the base is on top and the apex below, pointing down for descending;
                // swapping puts the base below so the ascending apex points up.
                if (_direction == ListSortDirection.Ascending)
                {
                    double tmp = y1;
                    y1 = y2;
                    y2 = tmp;
                }

                PathSegmentCollection pathSegmentCollection = new PathSegmentCollection();
                pathSegmentCollection.Add(new LineSegment(new Point(x2, y1), true));
                pathSegmentCollection.Add(new LineSegment(new Point(x3, y2), true));

                // The closed figure runs from (x1, y1) to (x2, y1) to (x3, y2) and back, forming
                // the triangle.
                PathFigure pathFigure = new PathFigure(new Point(x1, y1), pathSegmentCollection, true);
                PathFigureCollection pathFigureCollection = new PathFigureCollection();
                pathFigureCollection.Add(pathFigure);

                return new PathGeometry(pathFigureCollection);
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                base.OnRender(drawingContext);

                if (_sortGlyph is not null)
                {
                    // A supplied image fills a 10 by 10 box centred vertically; a header 24 high
                    // gives y = 7, so the image spans 7 to 17.
                    double x = _columnHeader.ActualWidth - 13;
                    double y = _columnHeader.ActualHeight / 2 - 5;

                    var r = new Rect(x, y, 10, 10);
                    drawingContext.DrawImage(_sortGlyph, r);
                }
                else
                {
                    // Without an image the default triangle is filled light gray with a one-pixel
                    // gray outline.
                    drawingContext.DrawGeometry(Brushes.LightGray, new Pen(Brushes.Gray, 1.0), GetDefaultGlyph());
                }
            }
            #endregion // Methods

            #region Data

            private GridViewColumnHeader _columnHeader;
            private ListSortDirection _direction;
            private ImageSource _sortGlyph;

            #endregion // Data
        }
        #endregion // SortGlyphAdorner Class
    }
}

/*
 * Code-behind for the companies list. Once the control has loaded, it widens the first grid column
 * to fill the width left after the second column and the vertical scrollbar.
 */
using System.Windows;
using System.Windows.Controls;

namespace BRARETEC.Backup.View
{
    /// <summary>
    /// Interaction logic for CompaniesView.xaml
    /// </summary>
    public partial class CompaniesView : Druid.MVVM.WPF4.View.BaseUserControl
    {
        public CompaniesView()
        {
            this.InitializeComponent();

            // This runs on Loaded because only then do the actual widths hold real values.
            Loaded += (s, e) =>
            {
                var gridview = listView.View as GridView;
                // Example: a list 500 wide, a second column of 120 and a scrollbar of 17 give the
                // first column 363.
                var workingWidth = listView.ActualWidth - gridview.Columns[1].ActualWidth - SystemParameters.VerticalScrollBarWidth;
                if (workingWidth > 0)
                {
                    gridview.Columns[0].Width = workingWidth;
                }
            };
        }
    }
}

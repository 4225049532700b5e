/*
 * Extends GridViewColumn with a ColumnInfo dependency property, which GridViewSort reads from a
 * clicked or initial header to get the column's property name; columns without one are ignored for
 * sorting.
 */
using BRARETEC.Module.Core.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace BRARETEC.Module.Core.Utils
{
    public class GridViewColumnEx : GridViewColumn
    {
        #region ColumnInfo Property
        public ColumnInfo ColumnInfo
        {
            get
            {
                return (ColumnInfo)this.GetValue(ColumnInfoProperty);
            }

            set
            {
                this.SetValue(ColumnInfoProperty, value);
            }
        }

        public static readonly DependencyProperty ColumnInfoProperty =
            DependencyProperty.Register("ColumnInfo", typeof(ColumnInfo), typeof(GridViewColumnEx), new PropertyMetadata(null));

        #endregion
    }
}

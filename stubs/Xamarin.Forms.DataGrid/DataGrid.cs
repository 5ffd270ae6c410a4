// Stand-in for the Xamarin.Forms.DataGrid package (not served by NuGet): only what the wallet pages use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Input;

namespace Xamarin.Forms.DataGrid
{
    /// <summary>A header row, then one row per item of ItemsSource with one cell per column.</summary>
    public class DataGrid : StackLayout
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(DataGrid),
            propertyChanged: (grid, oldValue, newValue) => ((DataGrid)grid).ShowRows());

        public static readonly BindableProperty PullToRefreshCommandProperty = BindableProperty.Create(nameof(PullToRefreshCommand), typeof(ICommand), typeof(DataGrid));

        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(DataGrid));

        /// <summary>
        /// The caching strategy is ignored in this stub; the package hands it to the list view that
        /// holds its rows.
        /// </summary>
        public DataGrid(ListViewCachingStrategy cachingStrategy)
        {
            Spacing = 0;
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>What pulling the grid down runs.</summary>
        public ICommand PullToRefreshCommand
        {
            // Nothing in this stub runs this command or sets IsRefreshing, since its rows are a
            // plain stack that cannot be pulled.
            get { return (ICommand)GetValue(PullToRefreshCommandProperty); }
            set { SetValue(PullToRefreshCommandProperty, value); }
        }

        public bool IsRefreshing
        {
            get { return (bool)GetValue(IsRefreshingProperty); }
            set { SetValue(IsRefreshingProperty, value); }
        }

        public bool SelectionEnabled { get; set; }

        public int RowHeight { get; set; }

        public int HeaderHeight { get; set; }

        public Color BorderColor { get; set; }

        public Color HeaderBackground { get; set; }

        public List<DataGridColumn> Columns { get; } = new List<DataGridColumn>();

        public PaletteCollection RowsBackgroundColorPalette { get; set; }

        private void ShowRows()
        {
            Children.Clear();
            Children.Add(Row(HeaderBackground, HeaderHeight, column => new Label { Text = column.Title }));
            foreach (object item in ItemsSource ?? new object[0])
            {
                Grid row = Row(RowsBackgroundColorPalette[(Children.Count - 1) % RowsBackgroundColorPalette.Count], RowHeight, column =>
                {
                    Label cell = new Label();
                    cell.SetBinding(Label.TextProperty, column.PropertyName);
                    return cell;
                });
                row.BindingContext = item;
                Children.Add(row);
            }
        }

        private Grid Row(Color background, int height, Func<DataGridColumn, View> cell)
        {
            Grid row = new Grid { BackgroundColor = background, HeightRequest = height };
            for (int i = 0; i < Columns.Count; i++)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = Columns[i].Width });
                row.Children.Add(cell(Columns[i]), i, 0);
            }
            return row;
        }
    }

    /// <summary>One column of a DataGrid: its header title and the item property its cells show.</summary>
    public class DataGridColumn
    {
        public string Title { get; set; }

        public string PropertyName { get; set; }

        public GridLength Width { get; set; }

        /// <summary>
        /// Sorting has no effect in this stub; in the package a tap on a sortable column's header
        /// sorts the rows by that column.
        /// </summary>
        public bool SortingEnabled { get; set; }
    }

    /// <summary>The row background colours, taken in turn.</summary>
    public class PaletteCollection : List<Color>
    {
    }
}

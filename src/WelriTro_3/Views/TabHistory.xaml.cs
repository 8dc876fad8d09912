/*
 * Keeps the history grid's columns in step with the columns of whichever TabHistoryViewModel is
 * the data context, and passes double clicks to it. A context change moves the collection
 * subscription and rebuilds the columns; later collection changes rebuild them on the UI thread.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelriTro_3.ViewModels;

namespace WelriTro_3.Views
{
    /// <summary>
    /// History tab of the device details: the device's event records, one column per shown
    /// element of the records.
    /// </summary>
    public partial class TabHistory : UserControl
    {
        public TabHistory()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TabHistoryViewModel oldViewModel = e.OldValue as TabHistoryViewModel;
            if (oldViewModel != null)
            {
                // Otherwise the old view model's changes would keep rebuilding this grid.
                oldViewModel.Columns.CollectionChanged -= Columns_CollectionChanged;
            }

            TabHistoryViewModel newViewModel = e.NewValue as TabHistoryViewModel;
            if (newViewModel != null)
            {
                newViewModel.Columns.CollectionChanged += Columns_CollectionChanged;
            }
            // Runs for any new context, so a non-history context leaves the grid without columns.
            UpdateColumns();
        }

        private void Columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Changes may be raised off the UI thread; Invoke waits until the grid is rebuilt.
            Dispatcher.Invoke(new Action(UpdateColumns));
        }

        /// <summary>
        /// The grid's columns are made again from the view model's, in their order.
        /// </summary>
        private void UpdateColumns()
        {
            // Clearing first keeps a column in both lists from being added twice.
            grid.Columns.Clear();
            TabHistoryViewModel viewModel = DataContext as TabHistoryViewModel;
            if (viewModel != null)
            {
                foreach (DataGridColumn column in viewModel.Columns)
                {
                    grid.Columns.Add(column);
                }
            }
        }

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TabHistoryViewModel viewModel = DataContext as TabHistoryViewModel;
            if (viewModel != null)
            {
                viewModel.MouseDoubleClick.Execute();
            }
        }
    }
}

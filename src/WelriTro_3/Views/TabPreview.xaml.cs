using System;
using System.Windows;
using System.Windows.Controls;
using WelriTro_3.ViewModels;

namespace WelriTro_3.Views
{
    /// <summary>
    /// Preview tab of the device details: the device picture with its data areas.
    /// </summary>
    public partial class TabPreview : UserControl
    {
        public TabPreview()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The view model's DataChanged is followed for the view model the tab is given.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TabPreviewViewModel oldViewModel = e.OldValue as TabPreviewViewModel;
            if (oldViewModel != null)
            {
                oldViewModel.DataChanged -= ViewModel_DataChanged;
            }

            TabPreviewViewModel newViewModel = e.NewValue as TabPreviewViewModel;
            if (newViewModel != null)
            {
                newViewModel.DataChanged += ViewModel_DataChanged;
            }
        }

        /// <summary>
        /// The device's data holder changed: the areas are drawn again. It may come from the
        /// device's reading thread.
        /// </summary>
        private void ViewModel_DataChanged(TabPreviewViewModel sender)
        {
            Dispatcher.BeginInvoke(new Action(() => areas.Items.Refresh()));
        }
    }
}

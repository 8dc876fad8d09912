using WelriTro_3.Interfaces;
using WelriTro_3.PSRibbon;
using WelriTro_3.ViewModels;
using Prism.Regions;
using System.Windows;
using System.Windows.Controls;

namespace WelriTro_3.Views
{
    [RibbonTab(typeof(GroupTab))]
    public partial class Group : BaseView
    {
        /// <summary>
        /// The RibbonTab attribute pairs this view with GroupTab; the base constructor creates the
        /// tab list. The container builds the view for navigation: the DataContext is set here,
        /// before the view is activated, so its ribbon tab gets the same view model.
        /// </summary>
        public Group(IRegionManager regionManager, GroupViewModel viewModel) : base(regionManager) {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}

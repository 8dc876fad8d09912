using WelriTro_3.Interfaces;
using WelriTro_3.PSRibbon;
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
        /// tab list.
        /// </summary>
        public Group(IRegionManager regionManager) : base(regionManager) {
            InitializeComponent();
        }
    }
}

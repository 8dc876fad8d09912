/*
 * Fluent ribbon tab that implements IRibbonTabItem, exposing its DataContext as ViewModel and its
 * selection state through the interface, plus an IsAlwaysActive flag.
 */
using Fluent;
using WelriTro_3.Interfaces;

namespace WelriTro_3.PSRibbon
{
    public class PSRibbonTabItem : RibbonTabItem, IRibbonTabItem
    {
        public bool IsAlwaysActive { get; set; }

        public object ViewModel
        {
            get { return DataContext; }
            set { DataContext = value; }
        }

        #region IRibbonTabItem

        bool IRibbonTabItem.IsSelected
        {
            get { return IsSelected; }
            set { IsSelected = value; }
        }

        #endregion
    }
}

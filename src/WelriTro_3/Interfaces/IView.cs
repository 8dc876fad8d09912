using System.Collections.Generic;

namespace WelriTro_3.Interfaces
{
    /// <summary>
    ///     Interface for complex views, containing two regions: - Ribbon and Content
    ///     All method should be implemented in code behind file of the appropriate view
    /// </summary>
    public interface IView
    {
        /// <summary>
        ///     Content View viewmodel
        ///     Used to prepare data before view will start rendering
        /// </summary>
        object DataModel { get; }

        /// <summary>
        ///     Toolbar Tabs content.
        ///     Create RibbonTab item for each TabItem you want to visualize in ribbon.
        /// </summary>
        IList<IRibbonTabItem> RibbonTabs { get; }
    }
}

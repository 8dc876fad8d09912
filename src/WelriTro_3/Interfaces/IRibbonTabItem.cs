using Fluent;

namespace WelriTro_3.Interfaces
{
    public interface IRibbonTabItem
    {
        /// <summary>
        ///     Gets or sets Viewmodel for content region.
        ///     If not implemented in the future, need to fill ContentTemplate for ViewModel type, defined in DataTemplate
        /// </summary>
        object ViewModel { get; set; }

        /// <summary>
        /// IsAlwaysActive marks a tab that stays shown regardless of which view is selected.
        /// </summary>
        bool IsSelected { get; set; }
        bool IsAlwaysActive { get; set; }
    }
}

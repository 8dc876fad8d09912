namespace WelriTro_3.PSRibbon
{
    /// <summary>
    /// Ribbon tab of the Group view; its DataContext is the view's GroupViewModel. The public
    /// parameterless constructor is what PSRibbonRegionBehavior creates it with.
    /// </summary>
    public partial class GroupTab : PSRibbonTabItem
    {
        public GroupTab()
        {
            InitializeComponent();
        }
    }
}

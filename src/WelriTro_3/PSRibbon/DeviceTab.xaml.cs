namespace WelriTro_3.PSRibbon
{
    /// <summary>
    /// Ribbon tab of the DeviceDetails view; its DataContext is the view's DeviceDetailsViewModel.
    /// The public parameterless constructor is what PSRibbonRegionBehavior creates it with.
    /// </summary>
    public partial class DeviceTab : PSRibbonTabItem
    {
        public DeviceTab()
        {
            InitializeComponent();
        }
    }
}

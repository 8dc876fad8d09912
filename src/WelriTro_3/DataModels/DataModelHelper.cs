namespace WelriTro_3.DataModels
{
    /// <summary>
    /// Keys of the navigation parameters that carry a data model to its view. The data model is
    /// always added first, as views read it as the first parameter.
    /// </summary>
    public static class DataModelHelper
    {
        /// <summary>
        /// The IShareableDataModel to show.
        /// </summary>
        public const string DataModelNavigationKey = "DataModel";

        /// <summary>
        /// Optional: the tab to show, an int tab index for a device, 0 (list) or 1 (synoptic
        /// table) for a group.
        /// </summary>
        public const string DataModelNavigationParam = "DataModelParam";
    }
}

/*
 * Holds shared names and limits for the configurator: the configuration file name and its folders,
 * string keys such as node names for parameters, members, dictionary entries, formatters and
 * dependencies, and two layout caps for group and synoptic views. These are public static fields,
 * not constants. Any code can reassign them at run time, and every later reader then sees the new
 * value.
 */
namespace DeviceConfigurator.Enums {
    static class Keys {

        public static string ConfFileName = "configuration.xml";

        public static string PulsarConfDir = "Pulsar";

        public static string ConfFiledir = "Env";

        public static string RootName = "Pulsar";

        public static string AppName = "WelriTro3";

        public static string Project = "Project";

        public static string Parameters = "Parameters";
        public static string Parameter = "Parameter";

        public static string Members = "Members";

        public static string DictValues = "DictValues";
        public static string DictValue = "DictValue";
        public static string DictKey = "Key";
        public static string DictVal = "Value";

        public static string Member = "Member";

        public static string DeviceDescendant = "Device";
        public static string DataHolderDescendant = "DataHolder";
        public static string DataDescendant = "Data";

        public static string GraphicHolderDescendant = "GraphicHolder";

        public static string OrdersHolderDescendant = "Order";

        public static string ParamName = "Name";
        public static string ParamValue = "Value";

        public static string Formatter = "Formatter";
        public static string Enum = "Enum";
        public static string Dict = "Dictionary";

        public static string Depend = "Dependance";
        /// <summary>
        /// This holds the same text as ParamValue and DictVal, but each field is separate, so
        /// reassigning one leaves the others unchanged.
        /// </summary>
        public static string Val = "Value";
        public static string ID = "InternalId";

        public static int MaxColumnsInGroupView = 5;
        public static int MaxItemsInSynopticTableItem = 3;

        public static string ImageData = "ImageData";
        public static string IconData = "IconData";

    }
}

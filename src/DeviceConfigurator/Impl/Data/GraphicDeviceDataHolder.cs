/*
 * Adds an image path to a device data holder. The path is taken from a `GraphicCreator` at
 * construction, and the holder is flagged as updated whenever the path changes.
 */
using DeviceConfigurator.Interfaces;

namespace DeviceConfigurator.Impl.Data
{
    class GraphicDeviceDataHolder : DeviceDataHolder, IGraphicDeviceDataHolder
    {
        private string _imagePath;
        public string ImagePath
        {
            get
            {
                return _imagePath;
            }
            set
            {
                // Assigning the value the property already holds does nothing, so repeated equal
                // assignments signal only once.
                if (_imagePath != value)
                {
                    _imagePath = value;
                    SetDataUpdated();
                }
            }
        }

        public GraphicDeviceDataHolder(GraphicCreator creator) : base(creator)
        {
            // This assigns through the property, so a non-null creator path calls `SetDataUpdated`
            // while the object is being constructed.
            ImagePath = creator.ImagePath;
        }


       new public class GraphicCreator : Creator
       {
           public string ImagePath { get; set; }
       }
    }
}

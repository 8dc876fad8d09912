using DeviceConfigurator.Interfaces;

namespace WelriTro_3.Interfaces
{
    /// <summary>
    /// Binds the device's picture to a view: the image of the device's graphic holder and the
    /// graphic areas drawn over it. HolderChanged tells the view to redraw, after every read of
    /// the device's values; it comes from the device's connection thread.
    /// </summary>
    public interface IDeviceDataBinder
    {
        event DeviceDataInterface.BinderHolderEventDelegate HolderChanged;

        /// <summary>
        /// The device shown. Setting it lets go of the previous device's events.
        /// </summary>
        IPulsarDeviceDataModel DeviceModel { get; set; }

        /// <summary>
        /// Path of the device's picture, or an empty string when the device has no graphic holder.
        /// </summary>
        string DeviceImage { get; }

        /// <summary>
        /// The device's graphic holder, whose Data are the graphic areas; null when the device has
        /// none.
        /// </summary>
        IGraphicDeviceDataHolder GraphicHolder { get; }
    }
}

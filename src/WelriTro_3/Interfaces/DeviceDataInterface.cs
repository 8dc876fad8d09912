using DeviceConfigurator.Interfaces;
using WelriTro_3.DataModels;

namespace WelriTro_3.Interfaces
{
    /// <summary>
    /// Inerfaz de datos
    /// Esta es la clase factoría para instanciar el driccionario de datos
    /// </summary>
    public class DeviceDataInterface
    {
        /// <summary>
        /// Prototipo de función de eventos para los datos
        /// </summary>
        /// <param name="binder"></param>
        /// <param name="data"></param>
        public delegate void BinderDataEventDelegate(IDeviceDataBinder binder, IDeviceData data);

        /// <summary>
        /// Same as the data delegate, but it hands over the holder instead of a single value.
        /// </summary>
        public delegate void BinderHolderEventDelegate(IDeviceDataBinder binder, IDeviceDataHolder holder);

        #region Mecanismos de creación del driccionario de datos

        /// <summary>
        /// Crea el driccionario de datos
        /// </summary>
        /// <returns></returns>
        public static IDeviceDataBinder CreateDataBinder() { return new DeviceDataBinder(); }

        #endregion
    }
}

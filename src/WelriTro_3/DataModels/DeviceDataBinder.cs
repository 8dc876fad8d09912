using System;
using System.Linq;
using DeviceConfigurator.Interfaces;
using WelriTro_3.Interfaces;

namespace WelriTro_3.DataModels
{
    /// <summary>
    /// Binds the picture of the device set in DeviceModel to the preview. The graphic holder is
    /// looked up on each use, since the device swaps its holders when it connects.
    /// </summary>
    public class DeviceDataBinder : IDeviceDataBinder
    {
        private IPulsarDeviceDataModel _deviceModel;

        /// <summary>
        /// Raised after every read of the device's values, on the device's connection thread, while
        /// the device has a graphic holder.
        /// </summary>
        public event DeviceDataInterface.BinderHolderEventDelegate HolderChanged;

        public IPulsarDeviceDataModel DeviceModel
        {
            get { return _deviceModel; }
            set
            {
                if (_deviceModel != null)
                {
                    _deviceModel.Response -= DeviceModel_Response;
                }

                _deviceModel = value;

                if (_deviceModel != null)
                {
                    _deviceModel.Response += DeviceModel_Response;
                }
            }
        }

        public string DeviceImage
        {
            get
            {
                IGraphicDeviceDataHolder holder = GraphicHolder;
                return holder == null || holder.ImagePath == null ? string.Empty : holder.ImagePath;
            }
        }

        public IGraphicDeviceDataHolder GraphicHolder
        {
            get
            {
                return _deviceModel == null ? null : _deviceModel.DeviceDataHolders().OfType<IGraphicDeviceDataHolder>().FirstOrDefault();
            }
        }

        private void DeviceModel_Response(object sender, EventArgs e)
        {
            IGraphicDeviceDataHolder holder = GraphicHolder;
            if (holder != null)
            {
                HolderChanged?.Invoke(this, holder);
            }
        }
    }
}

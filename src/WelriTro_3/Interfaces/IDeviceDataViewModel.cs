namespace WelriTro_3.Interfaces
{
    /// <summary>
    /// View model of one device value on the device's configuration tab, as
    /// IPulsarDeviceDataModel.DeviceData returns them per holder type. No member is used yet.
    /// </summary>
    public interface IDeviceDataViewModel
    {
    }
}

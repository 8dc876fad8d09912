/*
 * Shows a boolean device value as the localized Yes or No resource string, and makes copies that
 * keep this type.
 */
using DeviceConfigurator.Impl.Data.BaseData;
using static DeviceConfigurator.Interfaces.DataCreator;

namespace DeviceConfigurator.Impl.Data
{
    public class BooleanSwitchDeviceData : BoolDeviceData
    {
        public BooleanSwitchDeviceData(CreateData createData) : base(createData) { }

        public override string StringValue()
        {
            // `Value` is unboxed straight to bool, so a value of any other type throws
            // `InvalidCastException`.
            return (bool)Value ? WelriTro_3.Properties.Resources.Yes : WelriTro_3.Properties.Resources.No;
        }


        /// <summary>
        /// Copies built from create-data come back as this subclass, so they keep the Yes/No text.
        /// </summary>
        protected override DeviceData CreateCopy(CreateData data)
        {
            return new BooleanSwitchDeviceData(data);
        }
    }
}

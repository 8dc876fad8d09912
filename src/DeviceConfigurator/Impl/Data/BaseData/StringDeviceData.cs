/*
 * A device data item that holds text. The Value setter accepts only strings, so null or any other
 * type throws InvalidCastException; ResetValue writes an empty string through that same setter.
 * StringValue adds the prefix and suffix to the stored text. IsVisibleForValue shows the item when
 * that decorated text equals the given value, ignoring case.
 */
using System;
using DeviceConfigurator.Interfaces;
using static DeviceConfigurator.Interfaces.DataCreator;


namespace DeviceConfigurator.Impl.Data.BaseData
{
    public class StringDeviceData : DeviceData   
    {
        public StringDeviceData(CreateData createData) : base(createData)
        {
        }


        public override object Value
        {
            get { return Data; }

            set
            {
                if (value is string)
                {

                    SetValue(value);
                }
                else
                {
                    var valueStr = value == null ? "null" : value.ToString();
                    throw new InvalidCastException($"Provided value is not string. \"{Name}\" val {valueStr}");
                }
            }
        }

        public override void ResetValue()
        {
            Value = string.Empty;

        }

        public override bool IsVisibleForValue(string dependantValue)
        {
            if (StringValue().Equals(dependantValue, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }
        public override string StringValue()
        {
            // The as-cast yields null when Data is not a string, and that null is what reaches
            // AddPrefixSuffix.
            var str = Data as string;


            return AddPrefixSuffix(str, false);
        }

        protected override DeviceData CreateCopy(CreateData data)
        {
            return new StringDeviceData(data);
        }
    }
}

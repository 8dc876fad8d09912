/*
 * Holds a device value as a bool, resets it to false on construction, and converts incoming
 * numbers to bool. Parsed numbers other than 0 and 1 are only logged as a warning. Numbers
 * assigned through Value must be exactly 0 or 1, or an InvalidCastException names the field and
 * the value.
 */
using DeviceConfigurator.Interfaces;
using static DeviceConfigurator.Interfaces.DataCreator;

namespace DeviceConfigurator.Impl.Data.BaseData
{
    public abstract class BoolDeviceData : DeviceData
    {
        public BoolDeviceData(CreateData createData)
            : base(createData)
        {
            this.ResetValue();
        }

        protected override void SetParsedValue(double parsed)
        {
            // Out-of-range input is not rejected here: the warning is printed only when data logs
            // are on, and the assignment below still happens.
            if (parsed > 1 || parsed < 0)
            {
                if (GlobalSettings.Instance.DataLogsOn)
                    System.Console.WriteLine($"Warning !!! Bool value in {Name} parsing incorrect value {parsed}");
            }
            // Any nonzero number becomes true, so a parsed 2 or -1 is stored as true, passing a
            // bool into the Value setter.
            Value = parsed == 0 ? false : true;
        }

        public override void ResetValue()
        {
            Value = false;
        }

        public override object Value
        {
            get
            {
                return Data;
            }
            set
            {
                // Besides bool, only numeric 0 or 1, of any numeric type, is accepted.
                if (value is bool)
                    SetValue(value);
                else if (this.IsNumber(value) && (System.Convert.ToDouble(value) == 1 || System.Convert.ToDouble(value) == 0))
                    SetValue(System.Convert.ToDouble(value) == 1);
                else
                {
                    string stringVal = value != null ? value.ToString() : "null";
                    throw new System.InvalidCastException(
                        string.Format("Provided value is not bool. \"{0}\" val {1}", this.Name, stringVal));
                }
            }
        }

        public override bool IsVisibleForValue(string dependantValue)
        {
            // Only the string "1" means true; any other string, including "true", is compared as
            // false.
            bool valueToCheck = dependantValue == "1" ? true : false;
            if (System.Convert.ToBoolean(this.Data) == valueToCheck)
                return true;
            else
                return false;
        }
    }
}

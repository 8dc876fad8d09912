/*
 * Device value backed by a .NET enum T: keys and labels are the enum member names, items pair each
 * name with itself, and the item is its own EnumValues. Value accepts a member name or a T; parsed
 * numbers select a member by its position in declaration order.
 */
namespace DeviceConfigurator.Impl.Data.BaseData
{
    using System;
    using System.Collections.Generic;
    using DeviceConfigurator.Impl.Data.Containers;
    using DeviceConfigurator.Interfaces;
    using static DeviceConfigurator.Interfaces.DataCreator;

    public class EnumDeviceData<T> : DeviceData, IDeviceDataEnum where T : struct, IConvertible
    {
        public EnumDeviceData(CreateData createData) : base(createData)
        {
            this.EnumValues = this;
        }

        /// <summary>
        /// Enum.GetNames returns names sorted by underlying value, so this order and the order used
        /// by ResetValue and SetParsedValue agree.
        /// </summary>
        public IList<string> AvailableKeys => Enum.GetNames(typeof(T));

        public override void ResetValue()
        {
            Value = Enum.GetValues(typeof(T)).GetValue(0);
        }

        public string KeyValue
        {
            get => Data == null ? String.Empty : Data.ToString();
            set => this.SetKeyValue(value);
        }

        public override object Value
        {
            get => Data;
            set
            {
                // Strings are parsed as member names, T values are stored directly, and anything
                // else, including null, throws InvalidCastException.
                if (value is String)
                {
                    SetKeyValue(value as string);
                }
                else
                if (value is T)
                {
                    SetValue(value);
                }
                else
                {
                    throw new InvalidCastException($"Provided value is not {typeof(T)}. \"{Name}\" val {value?.ToString() ?? "null"}");
                }
            }

        }

        public IList<string> Labels => AvailableKeys;

        protected virtual IList<KeyValuePair<string, object>> Items
        {
            get
            {
                var items = new List<KeyValuePair<string, object>>();
                foreach (string name in AvailableKeys)
                {
                  items.Add(new KeyValuePair<string, object>(name, name));
                }
                return items;
            }
        }

        IList<KeyValuePair<string, object>> IDeviceDataEnum.Items
        {
            get { return Items; }
        }

        public void SetKeyValue(string keyName)
        {
            // Enum.Parse throws ArgumentException for unknown names and also accepts numeric text,
            // which maps to that underlying value even if no member has it.
            Value = Enum.Parse(typeof(T), keyName);
        }

        public override string StringValue()
        {
            // Calls ToString on Value directly, so calling it before any value is set throws
            // NullReferenceException.
            return AddPrefixSuffix(Value.ToString());
        }

        protected override void SetParsedValue(double parsed)
        {
            // The number is used as an index into the enum's values, not as the underlying value:
            // 2 picks the third member, and an index past the end throws IndexOutOfRangeException.
            Value = Enum.GetValues(typeof(T)).GetValue((int)parsed);
        }

        public override bool IsVisibleForValue(string dependantValue)
        {
            T value ;
            // Text that is not a valid enum name leaves the dependant visible; valid text shows it
            // only when it equals the current value.
            if (Enum.TryParse(dependantValue, out value))
            {
                if (value.Equals(Value))
                {
                    return true;
                }
                return false;
            }
            return true;
        }

        protected override DeviceData CreateCopy(CreateData data)
        {
            return new EnumDeviceData<T>(data);
        }

        IDeviceDataEnum IDeviceDataEnum.Clone()
        {
            return (IDeviceDataEnum)Clone();
        }

        protected override void FillClonedData(DeviceData destData)
        {
            var thisDest = (IDeviceDataEnum)destData;
        }
    }
}

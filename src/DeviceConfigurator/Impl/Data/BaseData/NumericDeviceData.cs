/*
 * A device data item that holds a number. Writes through Value are checked with IsNumber and then
 * passed to SetValue; anything else, null included, throws InvalidCastException naming the item.
 * StringValue turns the stored data into text using the Formatter's factor, range check, padding,
 * precision and decimal separator. IsVisibleForValue compares the data with a number given as
 * text.
 */
using System;
using DeviceConfigurator.Interfaces;
using static DeviceConfigurator.Interfaces.DataCreator;

namespace DeviceConfigurator.Impl.Data.BaseData
{
    public class NumericDeviceData : DeviceData
    {
        public NumericDeviceData(CreateData createData) : base(createData)
        {
            // The starting value goes through the checked setter like any other write.
            this.Value = 0;
        }

        protected override void SetParsedValue(double parsed)
        {
            this.Value = parsed;
        }

        public override object Value
        {
            get { return Data; }

            set
            {
                if (this.IsNumber(value))
                {
                    SetValue(value);
                }
                else
                {
                    var valueStr = value == null ? "null" : value.ToString();
                    throw new InvalidCastException($"Provided value is not numeric. \"{Name}\" val {valueStr}");

                }
            }
        }

        public override void ResetValue()
        {
            this.SetValue(DefaultData);
        }

        public override string ValueToString()
        {
            return StringValue();
        }


        public override string StringValue()
        {
            double data = Convert.ToDouble(Data);

            if (Formatter != null)
            {
                var str = string.Empty;

                if (Formatter.Factor.HasValue)
                {
                    // The factor is applied before the range check, so the check sees the scaled
                    // number: raw 50 with factor 0.1 is tested as 5.
                    data = data * Formatter.Factor.Value;
                }

                if (IsIdsToDiagnose(InternalId))
                {
                    Console.WriteLine($"StringValue => Diagnose Parsing data with ushort {InternalId}");
                }

                if (Range != null)
                {

                    if (data > Range.Max || data < Range.Min)
                    {
                        // If EmptyStringOutOfRange has any value, an out-of-range number yields
                        // EmptyValueStr with prefix and suffix. Otherwise it is formatted like any
                        // in-range number.
                        if (Formatter.EmptyStringOutOfRange.HasValue)
                        {
                            return AddPrefixSuffix(Formatter.EmptyValueStr, true);

                        }
                    }
                }

                var precision = Formatter.Precision.HasValue ? Formatter.Precision.Value : 0;
                var decLenth = Formatter.Padding.HasValue ? Formatter.Padding.Value : 0;

                // Padding sets the number of forced integer digits and Precision the number of
                // decimals. Example: Padding 2, Precision 1 and data 3.456 build the format
                // "{0:00.0}", which gives "03.5" in a culture that writes a dot.
                str = string.Format($"{{0:{new string('0', decLenth)}.{new string('0', precision)}}}", data);

                str = AddPrefixSuffix(str, false);

                // string.Format uses the current culture, so this replace only takes effect when
                // that culture writes a comma.
                if (!string.IsNullOrEmpty(Formatter.DecimalSeparator))
                    str = str.Replace(",", Formatter.DecimalSeparator);

                return str;
               
            }

            // Without a Formatter, the raw data's own ToString is used, with no factor, range
            // check or rounding.
            return AddPrefixSuffix(this.Data.ToString(), false);

        }

        public override bool IsVisibleForValue(string dependantValue)
        {

            double parsedVal = 0;
            // Text that does not parse as a number leaves the item visible. A parsed number shows
            // it only when it equals the data exactly as a double.
            if (double.TryParse(dependantValue, out parsedVal))
            {
                if (Convert.ToDouble(this.Data) == parsedVal)
                    return true;

                return false;
            }

            return true;

        }

        protected override DeviceData CreateCopy(CreateData data)
        {
            return new NumericDeviceData(data);
        }
    }
}

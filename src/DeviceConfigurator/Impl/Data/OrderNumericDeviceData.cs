/*
 * Decodes one numeric field of a device record into a physical value and formats it as display
 * text, chosen by its RecordElementType. Instances built directly act as templates that store
 * numbers unchanged. Copies made by Clone or CreateCopy clear _templateValue, so values assigned
 * to them are scaled, turned into NaN when out of range, or rejected with PulsarOrderException.
 * StringValue then turns the stored value into text such as dates, bit patterns, lookup labels or
 * units, and raises LabelChangedEvent with that text on every call. A Type field can be paired
 * with another record through AdditionalInfoRecord, whose bits choose between two label variants.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using DeviceConfigurator;
using DeviceConfigurator.Impl.Data.BaseData;
using DeviceConfigurator.Interfaces;
using static DeviceConfigurator.Interfaces.DataCreator;

using DeviceConfigurator.Enums;
using System.Collections;

namespace DeviceConfigurator.Impl.Data
{
    public class OrderNumericDeviceData : NumericDeviceData, IOrderDeviceData
    {
        /// <summary>
        /// Adds the element type and the code-to-text table to the common creation data; the copy
        /// constructor lets CreateCopy extend data supplied by the base class.
        /// </summary>
        public class OrderElementCreateData : CreateData
        {
            public OrderElementCreateData()
                : base()
            {
            }

            public OrderElementCreateData(CreateData data) : base(data)
            {
            }

            public RecordElementType OrderElementType { get; set; }

            /// <summary>
            /// Maps integer codes of Type fields to text, either plain or in the form
            /// label;bitIndex#...;...#alternative that StringValue splits.
            /// </summary>
            public Dictionary<int, string> ValuesDictionary { get; set; }
        }

        /// <summary>
        /// Raised with the formatted text at the end of each StringValue call, and with null when a
        /// non-null AdditionalInfoRecord is assigned through the interface.
        /// </summary>
        public event OrderLabelChanged LabelChangedEvent;

        private RecordElementType _elementType;
        private Dictionary<int, string> _valuesDictionary { get; set; }
        /// <summary>
        /// True until cleared by Clone or CreateCopy; while true the Value setter skips all
        /// decoding, so assignments during construction and on template instances keep the raw
        /// number.
        /// </summary>
        private bool _templateValue = true;

        /// <summary>
        /// Set to true only by a Sec value of 0 on a decoding copy; no shown code sets it back to
        /// false.
        /// </summary>
        private bool _lastRecord;
        /// <summary>
        /// Passed to Tools.GetDateTimeValue when a Sec field is formatted; NewSec fields pass 0
        /// instead.
        /// </summary>
        private long _valueCorrection;

        /// <summary>
        /// The base constructor runs while _templateValue is still true, so any value assigned
        /// there is stored without decoding.
        /// </summary>
        public OrderNumericDeviceData(OrderElementCreateData createData)
            : base(createData)
        {
            ElementType = createData.OrderElementType;
            ValuesDictionary = createData.ValuesDictionary;
        }

        public override object Value
        {
            get
            {
                return base.Value;
            }
            set
            {
                // Only numbers are accepted; anything else, including null, ends in the
                // InvalidCastException below.
                if (this.IsNumber(value))
                {
                    double numberValue = Convert.ToDouble(value);

                    // Template instances skip this whole block and store the number as given.
                    if (!_templateValue)
                    {
                        switch (ElementType)
                        {
                            case RecordElementType.Sec:
                            case RecordElementType.ErrorAlarm:
                                // Sec and ErrorAlarm share a case, but only Sec is checked: 0
                                // marks the last record and UInt32.MaxValue is rejected as invalid
                                // data. ErrorAlarm passes through unchanged.
                                if (ElementType == RecordElementType.Sec)
                                {
                                    if (numberValue == 0)
                                    {
                                        LastRecordInd = true;
                                    }
                                    else if (numberValue == UInt32.MaxValue)
                                    {
                                        throw new PulsarOrderException(PulsarOrderException.Cause.invalidData, this.ModbusLength);
                                    }
                                }

                                break;
                            case RecordElementType.Type:
                            case RecordElementType.InOut:
                                // For Type and InOut fields 255 counts as invalid data and aborts
                                // the assignment with PulsarOrderException, so nothing is stored.
                                if (numberValue == byte.MaxValue)
                                {
                                    throw new PulsarOrderException(PulsarOrderException.Cause.invalidData, this.ModbusLength);
                                }
                                break;
                            // Uac
                            case RecordElementType.uacSr:
                            case RecordElementType.UacMin:
                            case RecordElementType.UacMax:
                                // Example: 10 becomes 50, 200 becomes 280, and 255 becomes NaN.
                                numberValue = Uac(numberValue);
                                break;
                            //V
                            case RecordElementType.Uaux1Sr:
                            case RecordElementType.Uaux1Min:
                            case RecordElementType.Uaux1Max:
                            case RecordElementType.Uaux2Sr:
                            case RecordElementType.Uaux2Min:
                            case RecordElementType.Uaux2Max:
                                // Example: 10 becomes 5 and 150 becomes 23.
                                numberValue = RestU(numberValue);
                                break;
                            //I
                            case RecordElementType.IauxSr:
                            case RecordElementType.IauxMin:
                            case RecordElementType.IauxMax:
                                // Example: 1250 becomes 12.5 here, or 125 with factor 0.1 below;
                                // results above 25 become NaN.
                                numberValue = IVal(numberValue, 0.01);
                                break;
                            case RecordElementType.Iaux10Sr:
                            case RecordElementType.Iaux10Min:
                            case RecordElementType.Iaux10Max:
                                numberValue = IVal(numberValue, 0.1);
                                break;
                            //u
                            case RecordElementType.UakuSr:
                            case RecordElementType.UakuMin:
                            case RecordElementType.UakuMax:
                                numberValue = RestU(numberValue);
                                break;
                            //T
                            case RecordElementType.TakuSr:
                            case RecordElementType.TakuMin:
                            case RecordElementType.TakuMax:
                                // Example: 125 becomes 25, while 50 gives -50, which is outside
                                // -20..80 and so becomes NaN.
                                numberValue = Temp(numberValue);
                                break;
                            //Raku
                            case RecordElementType.Raku:
                                // 150 becomes 1.5; 255 and above become NaN.
                                if (numberValue < 255)
                                {
                                    numberValue = numberValue * 0.01;
                                }
                                else
                                {
                                    numberValue = double.NaN;
                                }
                                break;
                            //Ucnv
                            case RecordElementType.Ucnv:
                                // Same two-slope scaling as RestU but without its 0..33 range
                                // check, so 255 gives 33.5 here.
                                if (numberValue <= 20)
                                {
                                    numberValue = numberValue * 0.5;
                                }
                                else
                                {
                                    numberValue = (numberValue + 80) * 0.1;
                                }
                                break;
                            //Uaux
                            case RecordElementType.UauxSr:
                            case RecordElementType.UauxMin:
                            case RecordElementType.UauxMax:
                                // Plain hundredths with no range check: 1380 becomes 13.8.
                                numberValue = numberValue * 0.01;
                                break;
                            //uaku
                            case RecordElementType.Uaku:
                                numberValue = numberValue * 0.01;
                                break;

                            //PSBen
                            case RecordElementType.UcnvPSBEN:
                            case RecordElementType.UoutPSBEN:
                                numberValue = numberValue * 0.01;
                                break;

                            case RecordElementType.MiliVolt:
                                // Each milli-unit field goes through Mili: 13800 becomes 13.8,
                                // while -1 and 65535 become NaN.
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.MiliAmper:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.MiliOhm:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.Aux1New:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.Aux1NewMin:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.Aux1NewMax:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.Aux2New:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.Aux2NewMin:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.Aux2NewMax:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.UBat:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.UBatMin:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.UBatMax:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.Ild:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.IldMin:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.IldMax:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.Ibat:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.IbatMax:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.IbatMin:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.Rbat:
                                numberValue = Mili(numberValue);
                                break;
                            case RecordElementType.Tbat:
                                // TBat throws for 255 and yields NaN unless the signed byte lies
                                // strictly between -20 and 80.
                                numberValue = TBat(numberValue);
                                break;
                            case RecordElementType.TbatMin:
                                numberValue = TBat(numberValue);
                                break;
                            case RecordElementType.TbatMax:
                                numberValue = TBat(numberValue);
                                break;
                            case RecordElementType.Pusty:
                                // Pusty only hides the element; the number is still stored below.
                                IsVisible = false;
                                break;

                            default:
                                break;
                        }
                    }

                    // Receives the decoded number on copies or the raw one on templates; NaN from
                    // the helpers is handed on unchanged.
                    base.Value = numberValue;
                }
                else
                {
                    string stringVal = value != null ? value.ToString() : "null";
                    throw new InvalidCastException(string.Format("Provided value is not numeric. \"{0}\" val {1}", this.Name, stringVal));
                }
            }
        }


        #region properties

        public RecordElementType ElementType
        {
            get { return _elementType; }
            set
            {
                _elementType = value;
            }
        }

        public long ValueCorrection
        {
            get { return _valueCorrection; }
            set
            {
                _valueCorrection = value;
            }
        }

        public bool LastRecordInd { get { return _lastRecord; } private set { _lastRecord = value; } }

        public Dictionary<Int32, string> ValuesDictionary
        {
            get { return _valuesDictionary; }
            set { _valuesDictionary = value; }
        }


        //This is another record that contains insufficient information unit the previous record we
        //need to store this record and wait until the other one is parsed
        //then we may complete this record with information from the record signalling alarm signalling start signalling ...
        //we use this record as a way to transfer information not as a record stored and returned to caller
        internal IOrderDeviceData AdditionalInfoRecord { get; set; }

        IOrderDeviceData IOrderDeviceData.AdditionalInfoRecord
        {
            get
            {
                return AdditionalInfoRecord;
            }
            set
            {
                AdditionalInfoRecord = value;

                if(AdditionalInfoRecord != null)
                    LabelChangedEvent?.Invoke(this, null);
            }
        }

        #endregion properties

        /// <summary>
        /// Two-slope decoding: codes up to 20 step by 5 and higher codes are offset by 80, so 20
        /// gives 100 and 21 gives 101. 255 and results outside 0..330 become NaN, e.g. 251 gives
        /// 331 and so NaN.
        /// </summary>
        private double Uac(double value)
        {
            double result = double.NaN;
            if (value <= 20.0)
            {
                result = value * 5.0;
            }
            else
            {
                result = value + 80.0;
            }
            if (value == 255.0 || result< 0.0 || result > 330.0)
            {
                result = double.NaN;
            }
            return result;
        }

        /// <summary>
        /// Codes up to 20 step by 0.5 and higher codes map to (code + 80) / 10, so 20 gives 10 and
        /// 21 gives 10.1. Results outside 0..33 become NaN: 250 gives exactly 33 and is kept, 255
        /// gives 33.5 and is not.
        /// </summary>
        private double RestU(double value)
        {
            double result = double.NaN;
            if (value <= 20.0)
            {
                result = value * 0.5;
            }
            else
            {
                result = (value + 80.0) * 0.1;
            }
            if (result < 0.0 || result > 33.0)
            {
                result = double.NaN;
            }
            return result;
        }

        /// <summary>
        /// Scales by factor and keeps results in 0..25, so 2600 at 0.01 gives 26 and becomes NaN.
        /// </summary>
        private double IVal(double value, double factor)
        {
            double result = value * factor;
            if (result < 0.0 || result > 25.0)
            {
                result = double.NaN;
            }
            return result;
        }

        private double Temp(double value)
        {
            // The cast drops any fraction before the offset of 100 is removed, so 125.7 gives 25;
            // both -20 and 80 are still accepted.
            double result = (int)value - 100;
            if (result < -20.0 || result > 80.0)
            {
                result = double.NaN;
            }
            return result;
        }

        /// <summary>
        /// Set only while formatting a Type field; other element types leave it at its previous
        /// value.
        /// </summary>
        public string Label { get; private set; }

        /// <summary>
        /// Builds the display text for the stored value according to ElementType, then notifies
        /// listeners with it.
        /// </summary>
        public override string StringValue()
        {             
            string retVal = null;

            switch (ElementType)
            {
                case RecordElementType.Sec:
                    DateTime resDateTime = Tools.GetDateTimeValue(System.Convert.ToDouble(Value), _valueCorrection, true);
                    retVal = resDateTime.ToString();
                    break;
                case RecordElementType.ShortSec:
                    // The value is read as minutes: 125 gives "2h 5m", and anything above 32400
                    // (540 hours) gives ">540h".
                    double shortSec = Convert.ToDouble(Value);
                    if (shortSec / 60.0 > 540)
                        retVal = ">540h";
                    else
                    {
                        int hours = (int)shortSec / 60;
                        int minutes = (int)shortSec - (hours * 60);
                        retVal = string.Format("{0}h {1}m", hours, minutes);
                    }
                    // Printed on every call, whatever GlobalSettings.DataLogsOn says.
                    System.Console.WriteLine(string.Format("{0} val: {1} string {2}", ElementType, shortSec , retVal));

                    break;
                case RecordElementType.Type:
                    string valueText = string.Empty;
                    int intVal = Convert.ToInt32(Value);
                    if (ValuesDictionary != null)
                    {
                        ValuesDictionary.TryGetValue(intVal, out valueText);
                    }

                    // A code missing from the table, or a null table, yields the InternalError
                    // resource text followed by the code.
                    if (string.IsNullOrEmpty(valueText))
                        valueText = string.Format("{0} {1}", WelriTro_3.Properties.Resources.InternalError, intVal);
                    else if (AdditionalInfoRecord != null)
                    {
                        // With an additional record attached, a text split on ';' picks by bit n
                        // of that record's value, n being the part before '#' in the second
                        // section. Example: with "Low;3#x;y#High", a value of 8 (bit 3 set) shows
                        // "Low" and 0 shows "High"; Label is "Low" either way. A text without ';'
                        // is used whole.
                        string[] texts = valueText.Split(';');
                        if (texts.Length > 1)
                        {
                            //info that needs additional message
                            Label = texts[0];
                            string[] twoVariants = texts[1].Split('#');
                            int index = int.Parse(twoVariants[0]);

                            // The other record's value is converted to Int32 and its bytes fed to
                            // BitArray, whose bit 0 is the lowest bit of the first byte; on a
                            // little-endian machine index n is bit n of the integer.
                            BitArray bits = new BitArray(BitConverter.GetBytes(Convert.ToInt32(((OrderNumericDeviceData)AdditionalInfoRecord).Value)));
                            if (bits[index])
                            {
                                valueText = texts[0];
                            }
                            else
                            {
                                string[] secondVariant = texts[2].Split('#');
                                valueText = secondVariant[1];
                            }
                        }
                        else
                            Label = valueText;
                    }
                    else
                        Label = valueText;


                    retVal = valueText;
                    break;
                case RecordElementType.InOut:
                    if (Convert.ToInt32(Value) == 1)
                        retVal = WelriTro_3.Properties.Resources.on;
                    else
                        retVal = WelriTro_3.Properties.Resources.off;
                    break;
                case RecordElementType.ErrorAlarm:
                    // Binary of the absolute value, padded to 32 digits and split into bytes: 5
                    // gives "00000000 00000000 00000000 00000101". Wider values are not cut to 32
                    // digits.
                    retVal = Convert.ToString(Math.Abs(Convert.ToInt64(Value)), 2).PadLeft(32, '0');
                    // Appends a space after every run of 8 digits; TrimEnd then drops the trailing
                    // one.
                    retVal = Regex.Replace(retVal, ".{8}", "$0 ");
                    retVal = retVal.TrimEnd();
                    break;
                case RecordElementType.ShortFlag:
                    // Like ErrorAlarm, but 16 digits. Example: 5 gives "00000000 00000101".
                    retVal = Convert.ToString(Math.Abs(Convert.ToInt64(Value)), 2).PadLeft(16, '0');
                    retVal = Regex.Replace(retVal, ".{8}", "$0 ");
                    retVal = retVal.TrimEnd();
                    break;
                case RecordElementType.ShortPowerInterrupt:
                    // Only 1 is marked with "*"; every other value gives an empty string.
                    if (Convert.ToInt32(Value) == 1)
                    {
                        retVal = "*";
                    }
                    else
                    {
                        retVal = string.Empty;
                    }
                    break;
                case RecordElementType.NewSec:
                    // Unlike Sec, no correction is applied and the last argument is false.
                    DateTime dateTime = Tools.GetDateTimeValue(Convert.ToDouble(Value), 0L, false);
                    retVal = dateTime.ToString();
                    break;
                case RecordElementType.Signal:
                    if (Convert.ToInt32(Value) == 1)
                    {
                        retVal = "zał.";
                    }
                    else
                    {
                        retVal = "wył.";
                    }
                    break;

                // Latest Data
                case RecordElementType.MiliVolt:
                    // NaN from Mili shows as "--"; otherwise the value gets one decimal and the
                    // unit, e.g. 13.8 gives "13.8V".
                    retVal = RetValWithPrecision(1, "V");
                    break;
                case RecordElementType.MiliAmper:
                    retVal = RetValWithPrecision(1, "A");
                    break;
                case RecordElementType.MiliOhm:
                    retVal = RetValWithPrecision(2, "Ω");
                    break;
                case RecordElementType.Aux1New:
                    retVal = RetValWithPrecision(1, "V");
                    break;
                case RecordElementType.Aux1NewMin:
                    retVal = RetValWithPrecision(1, "V");
                    break;
                case RecordElementType.Aux1NewMax:
                    retVal = RetValWithPrecision(1, "V");
                    break;
                case RecordElementType.Aux2New:
                    retVal = RetValWithPrecision(1, "V");
                    break;
                case RecordElementType.Aux2NewMin:
                    retVal = RetValWithPrecision(1, "V");
                    break;
                case RecordElementType.Aux2NewMax:
                    retVal = RetValWithPrecision(1, "V");
                    break;
                case RecordElementType.UBat:
                    retVal = RetValWithPrecision(1, "V");
                    break;
                case RecordElementType.UBatMin:
                    retVal = RetValWithPrecision(1, "V");
                    break;
                case RecordElementType.UBatMax:
                    retVal = RetValWithPrecision(1, "V");
                    break;
                case RecordElementType.Ild:
                    retVal = RetValWithPrecision(1, "A");
                    break;
                case RecordElementType.IldMin:
                    retVal = RetValWithPrecision(1, "A");
                    break;
                case RecordElementType.IldMax:
                    retVal = RetValWithPrecision(1, "A");
                    break;
                case RecordElementType.Ibat:
                    retVal = RetValWithPrecision(1, "A");
                    break;
                case RecordElementType.IbatMax:
                    retVal = RetValWithPrecision(1, "A");
                    break;
                case RecordElementType.IbatMin:
                    retVal = RetValWithPrecision(1, "A");
                    break;
                case RecordElementType.Rbat:
                    retVal = RetValWithPrecision(2, "Ω");
                    break;
                case RecordElementType.Temp:
                case RecordElementType.Tbat:
                case RecordElementType.TbatMin:
                case RecordElementType.TbatMax:
                    // Temp and the Tbat types show whole degrees, e.g. 25 gives "25 ℃"; NaN from
                    // TBat gives "--".
                    double TVal = Convert.ToDouble(Value);
                    if (double.IsNaN(TVal))
                    {
                        retVal = "--";
                    }
                    else
                    {
                        retVal = FormatValue(TVal, 0, " ℃");
                    }
                    break;

                default:
                    // Types without their own format, including the Uac, RestU, IVal and Temp
                    // results, show NaN as "--" and otherwise use the base formatting.
                    if (double.IsNaN(Convert.ToDouble(Value)))
                    {
                        retVal = "--";
                    }
                    else
                    {
                        retVal = base.StringValue();
                    }
                    break;
            }

            // Fires on every call, even when the text has not changed since the last one.
            this.LabelChangedEvent?.Invoke(this, retVal);

            return retVal;
        }

        private string RetValWithPrecision(int precision, string suffix)
        {
            double numberValue = Convert.ToDouble(Value);
            if (double.IsNaN(numberValue))
            {
                return "--";
            }
            return FormatValue(numberValue, precision, suffix);
        }

        /// <summary>
        /// Builds a format such as "{0:N1}{1}", so digits are grouped and rounded by the current
        /// culture, e.g. 1234.56 with precision 1 gives "1,234.6" under an English culture.
        /// </summary>
        private string FormatValue(double value, int precision, string suffix)
        {
            return string.Format(string.Format("{{0:N{0}}}{{1}}", precision), value, suffix);
        }

        /// <summary>
        /// CheckMax marks -1 and 65535 as NaN; other values are divided by 1000.
        /// </summary>
        private double Mili(double value)
        {
            double result = CheckMax(value);

            if (double.IsNaN(result))
            {
                return double.NaN;
            }
            return value / 1000.0;
        }

        /// <summary>
        /// 255 is rejected as invalid data with PulsarOrderException rather than mapped to NaN.
        /// </summary>
        private double TBat(double numberValue)
        {
            if (numberValue == 255)
            {
                throw new PulsarOrderException(PulsarOrderException.Cause.invalidData, this.ModbusLength);
            }
            // Casting through int to sbyte keeps the low byte when overflow checking is off, so
            // codes 128..254 read as negative: 246 gives -10. Both -20 and 80 themselves give NaN.
            sbyte b = (sbyte)(int)numberValue;
            if (b <= -20 || b >= 80)
            {
                return double.NaN;
            }
            return b;
        }

        private double CheckMax(double value)
        {
            if (value == -1.0 || value == 65535)
            {
                return double.NaN;
            }
            return value;
        }

        /// <summary>
        /// The copy gets the same settings and shares the same ValuesDictionary instance. Neither
        /// ValueCorrection nor AdditionalInfoRecord is passed, so they start at 0 and null.
        /// </summary>
        public override IDeviceData Clone()
        {
            OrderNumericDeviceData res = new OrderNumericDeviceData(new OrderElementCreateData
            {
                IsInput = this.IsInput,
                Name = this.Name,
                DeviceDataType = this.DataType,
                EndIndex = this.DataEndIndex,
                IsAutoUpdate = this.IsAutoupdate,
                IsVisible = this.IsVisible,
                OrderElementType = ElementType,
                InvertDataInLongRegisters = InvertDataInLongRegisters,
                ValuesDictionary = _valuesDictionary,
                SwapBytes = this.SwapBytes,
                InternalId = InternalId
            });

            // Turns the copy into a decoding instance, so values later assigned to it are scaled
            // and checked.
            res._templateValue = false;

            return res;
        }

        /// <summary>
        /// Works like Clone, but the common settings come from data supplied by the base class.
        /// </summary>
        protected override DeviceData CreateCopy(CreateData data)
        {
            OrderNumericDeviceData res = new OrderNumericDeviceData(new OrderElementCreateData(data)
            {
                OrderElementType = ElementType,
                ValuesDictionary = _valuesDictionary
            });
            res._templateValue = false;
            return res;
        }
    }
}

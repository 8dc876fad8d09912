/*
 * Base class for one device value. It keeps the current and default value as untyped objects,
 * decodes them from Modbus buffers (packed bits or 16-bit registers) and encodes them back to a
 * BitArray. Parsing flows ParseData → ParseDataInternal → SetParsedValue, which subclasses
 * override to push the number through their own Value setter. That setter ends in SetValue and
 * SendValueChangedEvent, which marks the item changed and raises ValueChanged. Visibility,
 * dependency links, formatting and cloning helpers are shared by all subclasses, and a static id
 * list switches on console tracing for chosen items.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Impl.Data.BaseData.Graphic;
using DeviceConfigurator.Impl.Data.Containers;
using DeviceConfigurator.Interfaces;
using static DeviceConfigurator.Interfaces.DataCreator;
using ModbusConnector.Interfaces;

namespace DeviceConfigurator.Impl.Data.BaseData
{
    /// <summary>
    /// Subclasses supply Value, StringValue, ResetValue, IsVisibleForValue and CreateCopy;
    /// everything else here works on the protected Data field those members read and write.
    /// </summary>
    public abstract class DeviceData : IDeviceData, IShareableDataModel
    {

        /// <summary>
        /// Static, so one list is shared by every instance; an item whose InternalId is in it gets
        /// console tracing, a timer subscription and, in register parsing, its parsed value
        /// replaced by _tempSignal.
        /// </summary>
        private static List<Guid> _diagnoseIDs = new List<Guid>();

        public static bool IsIdsToDiagnose(Guid internalId)
        {
            return _diagnoseIDs.Contains(internalId);
        }

        public bool IsThisToDiagnose()
        {
            return IsIdsToDiagnose(InternalId);
        }
        
        
        #region event handlers

        public event DeviceDataValueEvent ValueChanged;
        public event DeviceDataVisibilityEvent VisibilityChanged;
        #endregion

        #region Constructors
        /// <summary>
        /// Holds the current value boxed; it is written only through SetValue, so the change check
        /// and event run on every write that goes through it.
        /// </summary>
        private object _data;
        private object _defaultData;

        #region Propeties
        protected object Data
        {
            get => _data;
            private set => _data = value;
        }

        protected object DefaultData
        {
            get => _defaultData;
            private set => _defaultData = value;
        }

        public virtual object DefaultValue
        {
            get => DefaultData;
            set => DefaultData = value;
        }
        #endregion

        public abstract object Value { get; set; }

        public abstract string StringValue();
        public abstract void ResetValue();
        public abstract bool IsVisibleForValue(string dependantValue);

        protected abstract DeviceData CreateCopy(CreateData data);
      

        /// <summary>
        /// Text of the value before the last change, kept only so the change log can show old and
        /// new values; it becomes "?" when there was no previous value.
        /// </summary>
        private string _prevStringVal;
        private bool _isVisible;
        /// <summary>
        /// Hex dump of the last parsed bytes for the change log; it keeps its initial text until a
        /// parse runs with data logging on.
        /// </summary>
        private string _bytesParsed = "Brak";

        /// <summary>
        /// Copies the creation settings onto the item; the IsVisible assignment goes through the
        /// setter, so VisibilityChanged can fire here, before any handler is attached.
        /// </summary>
        public DeviceData(CreateData createData)
        {
            IsInput = createData.IsInput;
            // An empty name is replaced by the text of createData.DataType, and it is written back
            // into createData, so the caller's object is changed too.
            if (String.IsNullOrEmpty(createData.Name))
            {
                createData.Name = createData.DataType.ToString();
            }

            Name = createData.Name;
            DataType = createData.DeviceDataType;
            DataEndIndex = createData.EndIndex;
            IsAutoupdate = createData.IsAutoUpdate;
            IsVisible = createData.IsVisible;
            InternalId = createData.InternalId;
            IndexInGroupview = createData.IndexInGroupview;
            IndexInSynopticTableView = createData.IndexInSynopticTableView;
            InvertDataInLongRegisters = createData.InvertDataInLongRegisters;
            SwapBytes = createData.SwapBytes;
            DefaultValue = createData.DefaultValue;
            ErrorCode = createData.ErrorCode;
            if (IsIdsToDiagnose(InternalId))
            {
                Console.WriteLine($"Constructor {Name}");
            }

            // Subscribes to the shared test timer only when this item's id is in the diagnose
            // list.
            InitializeTestTimer();
        }

        #endregion Constructors



        #region Propeties

        public string Name { get; set; }
        public bool IsInput { get; private set; }

        /// <summary>
        /// Set by every real value change, whether or not autoupdate is on, and cleared only by
        /// ResetChangedState.
        /// </summary>
        public virtual bool IsChanged { get; private set; } = false;
        public bool IsAutoupdate { get; set; }

        public bool InvertDataInLongRegisters { get; set; }

        public bool SwapBytes { get; set; }
        public EndIndex DataEndIndex { get; private set; }

        public int ErrorCode { get; set; }
        /// <summary>
        /// The EndIndex value read as a width in bits; the parse methods advance the caller's bit
        /// offset by exactly this amount.
        /// </summary>
        public ushort  ModbusLength => (ushort) DataEndIndex;

        public DeviceDataType DataType { get; private set; }

        #endregion Propeties

        #region methods

        public void ResetChangedState()
        {
            IsChanged = false;
        }
        /// <summary>
        /// Returns false and does nothing when the new value equals the stored one by
        /// object.Equals, so writing the same boxed number twice raises no event.
        /// </summary>
        protected bool SetValue<T>(T newValue)
        {
            if (Equals(Data, newValue))
            {
                return false;
            }

            // StringValue runs while Data still holds the old value, which is why this capture
            // must come before the assignment.
            _prevStringVal = Data == null ? "?" : StringValue();
            Data = newValue;
            SendValueChangedEvent();
            return true;
        }

        /// <summary>
        /// IsChanged is set in every case, but ValueChanged and the log line happen only for
        /// autoupdate items; the event carries the formatted text from StringValue, not the raw
        /// value.
        /// </summary>
        protected void SendValueChangedEvent()
        {
            IsChanged = true;
            if (IsIdsToDiagnose(InternalId))
            {
                Console.WriteLine($"Changed {Name}");
            }
            if (IsAutoupdate)
            {
                ValueChanged?.Invoke(this, StringValue());
                if (GlobalSettings.Instance.DataLogsOn)
                {
                    System.Console.WriteLine(
                        $"Autoupdate value of {Name} has changed old value: {_prevStringVal} new Value is: {StringValue()}\nBytes: {string.Join(", ", _bytesParsed)}");
                }
            }
        }

        #endregion methods




        public IDeviceDataRange Range { get; set; }

        public IDeviceDataEnum EnumValues { get; set; }


        public IDeviceDataFormatter Formatter { get; set; }

        #region Visible

        /// <summary>
        /// VisibilityChanged fires only when the flag actually flips, so setting the same value
        /// again is silent.
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible != value)
                {
                    _isVisible = value;
                    VisibilityChanged?.Invoke(this, value);
                }
            }
        }
        public bool IsVisibleDependent { get; set; }
        /// <summary>
        /// Answers true unless the other item is a different object, is marked
        /// visibility-dependent, names this item's InternalId in DependencyOf, and this item
        /// already holds a value; only then does the subclass decide using the other item's
        /// VisibleDataValue.
        /// </summary>
        public bool IsVisibleForData(IDeviceData dependant)
        {
            if ( !Equals(dependant) &&
                dependant.IsVisibleDependent)
            {
                if ((dependant.DependencyOf.Equals(InternalId)) &&
                    (Data != null))
                {
                    // The cast requires the dependant to derive from DeviceData; any other
                    // IDeviceData implementation throws InvalidCastException here.
                    return IsVisibleForValue(((DeviceData)dependant).VisibleDataValue);
                }
            }

            return true;
        }

        public string VisibleDataValue { get; set; }
        #endregion

        #region Dependiencies
        public bool HasDependants { get; set; }
        public Guid InternalId { get; set; }
        public Guid DependencyOf { get; set; }
        #endregion

        public DeviceDataInputType InputType { get; set; }

        public int IndexInGroupview { get; private set; }

        public int IndexInSynopticTableView { get; private set; }

        public string StringValueProp => ValueToString();

        /// <summary>
        /// Offset is a bit position in the byte buffer. Items whose width is Infinity are skipped
        /// and the offset comes back unchanged; otherwise the returned offset is offset +
        /// ModbusLength.
        /// </summary>
        public int ParseData(byte[] inputData, int offset)
        {
            if (DataEndIndex != EndIndex.Infinity)
            {
               // The parser gets a copy of the offset, so whatever it writes back through ref is
               // dropped and the advance is always ModbusLength.
               var oldOffset = offset;
                var parsedVal = ParseDataInternal(inputData, ref oldOffset);

                var autoupdateStatus = IsAutoupdate;
                // For input items, autoupdate is switched off during the write so a value read
                // from the device marks the item changed without raising ValueChanged; the saved
                // flag is restored right after.
                if (IsInput & (IsAutoupdate))
                {
                    IsAutoupdate = false;
                }
                SetParsedValue(parsedVal);
                IsAutoupdate = autoupdateStatus;

                offset += ModbusLength;
            }
            return offset;
        }

        protected virtual double ParseDataInternal(byte[] inputData, ref int offset)
        {
            if (IsThisToDiagnose())
            {
                Console.WriteLine($"Diagnose Parsing data with byte {InternalId}");
            }
            // Byte count is width/8 for widths of 8 bits or more, else one byte; for example, a
            // 16-bit item at bit offset 24 copies 2 bytes starting at byte 3.
            var numOfBytes = (int)DataEndIndex >= 8 ? (int)DataEndIndex / 8 : 1;
            var bytes = new byte[numOfBytes];
            Array.Copy(inputData, offset / 8, bytes, 0, numOfBytes);
            
            // The copied bytes are reversed before building the BitArray, so the last byte of the
            // slice lands in the lowest bits.
            bytes = bytes.Reverse().ToArray();
            if (GlobalSettings.Instance.DataLogsOn)
            {
                _bytesParsed = String.Empty;
                bytes.ToList().ForEach(f => _bytesParsed += f.ToString("X2") + " ");
                System.Console.WriteLine($"{Name} bytes {_bytesParsed}");
            }
            var bitData = new BitArray(bytes);
            double val = -1;
            // Only the bit position inside the first byte (offset % 8) is passed on, because the
            // slice already starts at that byte.
            offset = Tools.GetIntFromBitArray(ref val, bitData, DataEndIndex, offset % 8);
            if (IsThisToDiagnose())
            {
                Console.WriteLine($"Diagnose Parsing data with byte {InternalId}");
            }
            return val;
        }

        /// <summary>
        /// Same contract as the byte overload, but the offset counts bits across 16-bit registers;
        /// here the parser gets the offset by value, so it cannot move the caller's position.
        /// </summary>
        public int ParseData(ushort[] inputData, int offset)
        {

            if (DataEndIndex != EndIndex.Infinity)
            {


                var parsedVal = ParseDataInternal(inputData, offset);

                var autoupdateStatus = IsAutoupdate;
                if (IsInput & (IsAutoupdate))
                {
                    IsAutoupdate = false;
                }
                SetParsedValue(parsedVal);
                IsAutoupdate = autoupdateStatus;
                if (IsThisToDiagnose())
                {
                    var stringVal = ValueToString();
                }

                offset += ModbusLength;
            }

            return offset;
        }

        /// <summary>
        /// One static timer for all instances; each diagnosed item adds its Tick handler to it.
        /// </summary>
        private static DispatcherTimer endTestTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(10)
        };
        private static double _tempSignal = 0;
        private static bool _setTestValue = false;
        /// <summary>
        /// Each tick flips the static test flag and switches the static test signal between 0 and
        /// 1.
        /// </summary>
        private void Tick(object sender, EventArgs e)
        {
            _setTestValue = !_setTestValue;
            _tempSignal = _tempSignal == 0 ? 1 : 0;
            Console.WriteLine($"==> Uwaga zmiana Timera setTest: {_setTestValue} testValue: {_tempSignal}");
        }

        private void InitializeTestTimer()
        {
            if (IsThisToDiagnose())
            {
                endTestTimer.Tick += Tick;
            }
        }

        /// <summary>
        /// The register index is offset/16 and the item spans width/16 registers. Each register is
        /// turned into two bytes by BitConverter in host byte order, and SwapBytes reverses those
        /// two bytes.
        /// </summary>
        protected virtual double ParseDataInternal(ushort[] inputData, int offset)
        {
            if (IsThisToDiagnose())
            {
                Console.WriteLine($"Diagnose Parsing data with ushort {InternalId}");
            }
            var bytes = BitConverter.GetBytes(inputData[offset / 16]);
            if (SwapBytes)
            {
                bytes = bytes.Reverse().ToArray();
            }
            var dataOffset = offset / 16;
            // This is a register count, not a byte count; the loop starts at 1 because the first
            // register was read above, so items narrower than 32 bits use one register.
            var numOfBytes = (int)DataEndIndex / 16;
            for (var i = 1; i < numOfBytes; i++)
            {
                var nextBytes = BitConverter.GetBytes(inputData[i + dataOffset]); // byte[2] 00, FF
                if (SwapBytes)
                {
                    nextBytes = nextBytes.Reverse().ToArray();
                }
                // Without inversion each further register is put in front, so the first register's
                // bytes end up at the end of the array; with inversion they stay at the start,
                // reversing the word order of multi-register values.
                if (!InvertDataInLongRegisters)
                {
                    bytes = nextBytes.Concat(bytes).ToArray(); // byte[4] 00 FF 00 00
                }
                else
                {
                    bytes = bytes.Concat(nextBytes).ToArray(); // INVERSE byte[4] 00 00 00 FF
                }
            }
            if (GlobalSettings.Instance.DataLogsOn)
            {
                _bytesParsed = String.Empty;
                bytes.ToList().ForEach(f => _bytesParsed += f.ToString("X2") + " ");
                System.Console.WriteLine($"{Name} bytes {_bytesParsed}");
            }
            var val = -1.0;
            // Hexa items are read as a signed 16-bit number from the first two bytes, so on a
            // little-endian host register 0xFFFF without swap yields -1; other widths go through
            // the bit reader at offset % 16.
            if (DataEndIndex == EndIndex.Hexa)
            {
                val = BitConverter.ToInt16(bytes, 0);
            }
            else
            {
                var bitData = new BitArray(bytes);
                offset = Tools.GetIntFromBitArray(ref val, bitData, DataEndIndex, offset % 16);
            }
            // For diagnosed items the parsed value is replaced: while the test flag is off the
            // test signal follows the real reading, and while it is on the stored test signal is
            // returned instead.
            if (IsIdsToDiagnose(InternalId))
            {
                if (!_setTestValue)
                {
                    _tempSignal = val;
                    Console.WriteLine($"TestVal is reset current is {_tempSignal}");
                }
                else
                {
                    Console.WriteLine($"TestVal is set current is {_tempSignal}");
                }

                Console.WriteLine($"Diagnose Parsing data with ushort {InternalId} and value {val}");
                val = _tempSignal;
            }
          
            return val;
        }



        private double GetValueFromBytes(byte[] bytes, int offset)
        {
            var val = -1.0;
            try
            {
                
                switch (DataEndIndex)
                {
                    case EndIndex.Octa:
                        val = BitConverter.ToInt16(bytes, 0);
                        break;
                    case EndIndex.Hexa:
                        val = BitConverter.ToInt16(bytes, 0);
                        break;
                    default:
                        var bitData = new BitArray(bytes);
                        offset = Tools.GetIntFromBitArray(ref val, bitData, DataEndIndex, offset % 16);
                        break;
                }
            }
            catch (Exception)
            {

                throw;
            }
            
            return val;
        }
        public BitArray GetBitArray()
        {
            return FillWithValues();
        }


        /// <summary>
        /// Builds a BitArray of ModbusLength bits from Value; narrow widths convert with
        /// Convert.ToByte, Dec and Hexa with ToInt16, DblHexa with ToInt32, and any other width
        /// throws IndexOutOfRangeException.
        /// </summary>
        protected virtual BitArray FillWithValues()
        {
            var array = new BitArray(ModbusLength);

            switch (DataEndIndex)
            {
                case EndIndex.Single:
                     // Convert.ToByte throws OverflowException for values outside 0..255, so a
                     // negative or too-large Value fails here rather than being truncated.
                     Tools.SetIntToBitArray(Convert.ToByte(Value), array, DataEndIndex, 0);
                     break;
                case EndIndex.Double:
                    Tools.SetIntToBitArray(Convert.ToByte(Value), array, DataEndIndex, 0);
                    break;
                case EndIndex.Triple:
                case EndIndex.Quatro:
                case EndIndex.Octa:
                    Tools.SetIntToBitArray(Convert.ToByte(Value), array, DataEndIndex, 0);
                    break;
                case EndIndex.Dec:
                    Tools.SetIntToBitArray(Convert.ToInt16(Value), array, DataEndIndex, 0);
                    break;
                case EndIndex.Hexa:
                    Tools.SetIntToBitArray(Convert.ToInt16(Value), array, DataEndIndex, 0);
                    break;
                case EndIndex.DblHexa:
                    Tools.SetIntToBitArray(Convert.ToInt32(Value), array, DataEndIndex, 0);
                    break;
                default:
                    throw new IndexOutOfRangeException($"No such value supported {DataEndIndex}");
            }

            return array;
        }

        /// <summary>
        /// Empty in the base, so a subclass that does not override it parses buffers without
        /// storing anything.
        /// </summary>
        protected virtual void SetParsedValue(double parsed)
        {
        }
        

        public override string ToString()
        {
            return $"Device Data {Name} type {DataType} with value {StringValue()}";
        }
        public virtual string ValueToString()
        {
            if (Data != null)
                return Data.ToString();
            return null;
        }

        /// <summary>
        /// A non-empty value always gets both prefix and suffix; an empty one gets each only if its
        /// VisibleWhenEmpty flag is set. With prefix "P ", value "5" and suffix " V" the result is
        /// "P 5 V", and the final Trim removes spaces left by missing parts.
        /// </summary>
        protected string AddPrefixSuffix(string stringValue, bool emptyValue = false)
        {
            if (Formatter != null)
            {
                var prefix = (emptyValue && Formatter.PrefixVisibleWhenEmpty) || !emptyValue ? Formatter.Prefix : String.Empty;
                var postfix = (emptyValue && Formatter.SuffixVisibleWhenEmpty) || !emptyValue ? Formatter.Suffix : String.Empty;
                stringValue = $"{prefix}{stringValue}{postfix}";
                stringValue = stringValue.Trim();
            }

            return stringValue;
        }

        /// <summary>
        /// With checkType, a type mismatch throws ArgumentException instead of returning false; the
        /// comparison is object.Equals of this item's Data and the other item's Value.
        /// </summary>
        public bool HasSameValue(IDeviceData idataSrc, bool checkType = true)
        {
            if (checkType && (idataSrc.GetType() != GetType()))
            {
                throw new ArgumentException($"Device data Cannot compare {(idataSrc).GetType()} to {GetType()}");
            }
            return Equals(Data, idataSrc.Value);
        }

        public virtual IDeviceData Clone()
        {
            return null;
        }

        /// <summary>
        /// Carries over only the fields listed and assigns a new InternalId, so dependants that
        /// point at the source's id do not match the copy.
        /// </summary>
        protected CreateData GetCreateData()
        {
            var data = new CreateData()
            {
                IsInput =  IsInput,
                Name =  Name,
                DeviceDataType = DataType,
                EndIndex = DataEndIndex,
                IsAutoUpdate = IsAutoupdate,
                IsVisible = IsVisible,
                InternalId = Guid.NewGuid(),
                IndexInGroupview = IndexInGroupview
        };

            return data;
        }

        /// <summary>
        /// Value is copied through the destination's Value setter, so that subclass's type checks
        /// and change event apply; Range, Formatter and EnumValues are cloned when present and left
        /// null otherwise.
        /// </summary>
        protected virtual void FillClonedData(DeviceData destData)
        {
            destData.Value = Value;
            destData.Range = Range == null ? Range : Range.Clone();
            destData.Formatter = Formatter == null ? Formatter : Formatter.Clone();
            destData.EnumValues = EnumValues == null ? EnumValues : EnumValues.Clone();
        }

        /// <summary>
        /// The destination must derive from DeviceData, or the cast throws InvalidCastException.
        /// </summary>
        public void FillWithData(IDeviceData dst)
        {
            FillClonedData((DeviceData)dst);
        }
    }
}

/*
 * A record of an order, filled either from device data items or from a fixed log layout. It can
 * report whether it parsed, whether it marks the end of the log, and its timestamp. The
 * ParseDataElements overloads feed the received data to each DataElements item in turn; each item
 * returns the offset where the next one starts, and end-of-data or invalid-data outcomes go into a
 * private state. Parse instead builds one log element per RecordElementType from eight words.
 * GetDateTime reads the first Sec, ShortSec or NewSec item it finds in DataElements, and Sec also
 * takes the correction set by TimeCorrection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Impl.Data.TypeData;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Interfaces;

namespace ModbusConnector.Impl.Orders
{
    public class PulsarOrderRecord : IOrderRecord
    {
        /// <summary>
        /// The state stays unknown until a ParseDataElements overload runs, and IsValid throws
        /// while it is unknown.
        /// </summary>
        private enum validState
        {
            unknown,
            valid, 
            invalid,
            lastRecord
        }

        private validState _validState = validState.unknown;
        static long YEAR_2000_SHIFT = 946594800;
        static int hourPlus = 3600;
        


        public ObservableCollection<IDeviceData> DataElements { get; } = new ObservableCollection<IDeviceData>();

        public ushort Index
        {
            // Reading Index always throws.
            get { throw new NotSupportedException(); }

        }

        public bool IsValid()
        {
            if (_validState == validState.unknown)
            {
                throw new ArgumentException("Record not initialized");
            }
            return _validState == validState.valid;
        }

        public bool IsLastRecord
        {
            get { return _validState == validState.lastRecord; }
        }

        public virtual int ParseDataElements(byte[] value, int offset)
        {
            var bytes = new List<byte>();
            // Copies everything from offset to the end, so the items parse from index 0 of this
            // copy.
            bytes.AddRange(value.Skip(offset).Take(value.Length - offset));

            var dataOffset = 0;

            DataElements.ToList().ForEach(d =>
            {
                try
                {
                    dataOffset = d.ParseData(bytes.ToArray(), dataOffset);

                }
                catch (PulsarOrderException e)
                {
                    // End of data marks the record as last. Invalid data skips that item's
                    // DataLength and marks the record invalid. Any other cause leaves both the
                    // state and the offset unchanged.
                    if (e.Ocause == PulsarOrderException.Cause.EndOfData)
                    {

                        _validState = validState.lastRecord;
                    }
                    else if (e.Ocause == PulsarOrderException.Cause.invalidData)
                    {
                        dataOffset += e.DataLength;
                        _validState = validState.invalid;
                        
                    }

                    
                    
                }
                catch (Exception e)
                {
                    // Any other failure marks the record invalid without advancing the offset, so
                    // the next item starts where this one began.
                    Console.WriteLine(e.Message);
                    _validState = validState.invalid;
                }

                // An item flagging the last record overrides an earlier invalid state, but a later
                // item can still change the state again. The cast throws for any item that is not
                // an IOrderDeviceData.
                if (((IOrderDeviceData)d).LastRecordInd)
                {
                    _validState = validState.lastRecord;
                }

                


            });

            // Only a record that met no failure and no end marker becomes valid.
            _validState = _validState == validState.unknown ? validState.valid : _validState;

            // The items' offset is divided by 8 before being added, so 24 gives offset + 3.
            return offset + dataOffset / 8;

        }
        public virtual int ParseDataElements(uint[] value, int offset)
        {
            var bytes = new List<byte>();
            // Each word from offset onward becomes four bytes, and each byte pair becomes a 16-bit
            // value. Three words after offset therefore give six shorts.
            for (int i = 0; i < value.Length - offset; i++)
            {
                bytes.AddRange(BitConverter.GetBytes(value[i + offset]));

            }


            var shorts = new List<ushort>();
            {
                var byteArr = bytes.ToArray();
                for (var i = 0; i < bytes.Count; i += 2)
                {
                    shorts.Add(BitConverter.ToUInt16(byteArr, i));

                }
            }

            var shortsArr = shorts.ToArray();

            var dataOffset = 0;

            DataElements.ToList().ForEach(d =>
            {
                try
                {
                    dataOffset = d.ParseData(shortsArr, dataOffset);

                }
                catch (PulsarOrderException e)
                {
                    if (e.Ocause == PulsarOrderException.Cause.EndOfData)
                    {
                        _validState = validState.lastRecord;
                    }
                    else if (e.Ocause == PulsarOrderException.Cause.invalidData)
                    {
                        dataOffset += e.DataLength;
                        _validState = validState.invalid;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    _validState = validState.invalid;
                }

                if (((IOrderDeviceData)d).LastRecordInd)
                {
                    _validState = validState.lastRecord;
                }



            });

            _validState = _validState == validState.unknown ? validState.valid : _validState;




            // Here the items' offset is divided by 32, so 64 gives offset + 2.
            return offset + dataOffset / 32;

        }

        public virtual int ParseDataElements_temp(uint[] value, int offset)
        {

            var bytes = new List<byte>();

            for (int i = 0; i < (value.Length) ; i++)
            {
                bytes.AddRange(BitConverter.GetBytes(value[i + offset]));

            }


            var shorts = new List<ushort>();
            {
                var byteArr = bytes.ToArray();
                for (var i = 0; i < bytes.Count; i += 2)
                {
                    shorts.Add(BitConverter.ToUInt16(byteArr, i+offset));

                }

            }

            DataElements.ToList().ForEach(d =>
            {
                try
                {
                    offset += d.ParseData(shorts.Skip(offset).ToArray(), 0);

                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);

                }


            });

           


            return 0;

        }

        public virtual int Parse(uint[] value, int offset)
        {

            var data = new List<byte>();

            // Takes eight 32-bit words, 32 bytes in machine byte order. Fewer than eight words
            // from offset makes the indexing throw.
            for (var i = 0; i < 8; i++)
            {
                data.AddRange(BitConverter.GetBytes(value[i + offset]));

            }


            // One element per enum value, made by casting 0 up to the count, so the enum order
            // sets the field order. The elements read the copied bytes from their start.
            var position = 0;
            for (var i = 0; i < Enum.GetValues(typeof(RecordElementType)).Length; i++)
            {
                var element = new PulsarOrderLogRecordElement((RecordElementType)i);

                position = element.Parse(data.ToArray(), position);
                Elements.Add(element);
            }

            // The word after the 8 read.
            return offset + 8;
        }

        /// <summary>
        /// Stores the correction on the Sec item of DataElements; a record without one ignores it.
        /// GetDateTime adds it in seconds unless called with withCorrection false.
        /// </summary>
        public void TimeCorrection(long time)
        {
            var secElement = GetElementByType(RecordElementType.Sec);
            if (secElement != null)
            {
                ((IOrderDeviceData) secElement).ValueCorrection = time;
            }
        }


        private IDeviceData GetElementByType(RecordElementType type)
        {
            // Returns the first item of the given type, or null. The cast throws for any item that
            // is not an IOrderDeviceData.
            return DataElements.ToList().Where(elm => ((IOrderDeviceData)elm).ElementType == type).FirstOrDefault();

        }

        public DateTime GetDateTime(bool withCorrection = true)
        {
            var data = GetElementByType(RecordElementType.Sec);
            if (data != null)
            {
                var orderElement = (IOrderDeviceData) data;
                

                var correction = withCorrection ? orderElement.ValueCorrection : 0;

                // The time is the raw Sec value plus YEAR_2000_SHIFT, plus hourPlus (3600 seconds)
                // and the correction, counted from the base DateTime below, whose Kind is
                // Unspecified.
                var timeSpan = TimeSpan.FromSeconds(Convert.ToDouble(data.Value) + YEAR_2000_SHIFT + hourPlus + correction);


                return new DateTime(1970, 1, 1) + timeSpan;

            }

            //ShortSec
            data = GetElementByType(RecordElementType.ShortSec);
            if (data != null)
            {
                // ShortSec is read as minutes before now, so 90 gives the current time less an
                // hour and a half.
                return DateTime.Now.Subtract(new TimeSpan(0, Convert.ToInt32(data.Value), 0));

            }

            //NewSec
            data = GetElementByType(RecordElementType.NewSec);
            if (data != null)
            {
                // NewSec counts plain seconds from the base below, with no shift or correction, so
                // 86400 gives one day after it.
                var timeSpan = TimeSpan.FromSeconds(Convert.ToDouble(data.Value));

                return new DateTime(2000, 1, 1) + timeSpan;

            }

            // A record with none of the three time items throws here, and ToString throws with it.
            throw new NotSupportedException("Record holds no time element");

        }

        public override string ToString()
        {
            var data = GetElementByType(RecordElementType.Type);
            var typeStr = string.Empty;
            // The Type text is optional, but the timestamp is required.
            if (data != null)
            {
                typeStr = data.ValueToString();
            }


            return $"{GetDateTime().ToString()} {typeStr}";
        }

        /// <summary>
        /// Parse fills this collection, not DataElements. The time and type lookups search only
        /// DataElements, so a record filled only by Parse has no time item there.
        /// </summary>
        public ObservableCollection<IOrderRecordElement> Elements { get; } = new ObservableCollection<IOrderRecordElement>();
    }
}

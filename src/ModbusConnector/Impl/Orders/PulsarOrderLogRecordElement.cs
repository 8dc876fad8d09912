/*
 * Decodes one field of a log record from bytes, choosing width and scaling by ElementType. Sec and
 * ErrorAlarm read four bytes as an unsigned 32-bit integer; the other handled types read one byte.
 * Some of those bytes pass through unchanged, while voltage, current and temperature fields are
 * mapped by the helpers below. Parse returns the offset after the field, so elements can be
 * chained over one buffer.
 */
using System;
using DeviceConfigurator.Enums;

namespace ModbusConnector.Impl.Orders
{
    class PulsarOrderLogRecordElement : PulsarOrderRecordElement
    {
        public PulsarOrderLogRecordElement(RecordElementType type)
        {
            ElementType = type;
        }

        public override int Parse(byte[] data, int offset)
        {
            // One byte is the default width. A type with no case leaves Value unset and returns
            // the offset unchanged.
            _dataLength = 1;
            
            switch (ElementType)
            {
                case RecordElementType.Sec:
                case RecordElementType.ErrorAlarm:

                    _dataLength = 4;
                    // BitConverter reads in machine byte order.
                    Value = BitConverter.ToUInt32(data, offset);

                    offset += _dataLength;
                    break;

                case RecordElementType.uacSr:
                case RecordElementType.UacMin:
                case RecordElementType.UacMax:
                    Value = Uac(data[offset]);
                    offset += _dataLength;
                    break;

                case RecordElementType.Uaux1Sr:
                case RecordElementType.Uaux1Min:
                case RecordElementType.Uaux1Max:
                case RecordElementType.Uaux2Sr:
                case RecordElementType.Uaux2Min:
                case RecordElementType.Uaux2Max:
                    Value = RestU(data[offset]);
                    offset += _dataLength;
                    break;

                case RecordElementType.IauxSr:
                case RecordElementType.IauxMin:
                case RecordElementType.IauxMax:
                    Value = IVal(data[offset]);
                    offset += _dataLength;
                    break;
                case RecordElementType.UakuSr:
                case RecordElementType.UakuMin:
                case RecordElementType.UakuMax:
                    Value = RestU(data[offset]);
                    offset += _dataLength;
                    break;

                case RecordElementType.TakuSr:
                case RecordElementType.TakuMin:
                case RecordElementType.TakuMax:
                    Value = Temp(data[offset]);
                    offset += _dataLength;
                    break;

                case RecordElementType.Raku:
                    // A byte of 255 leaves Value as it was (zero on a new element), but the byte
                    // is still consumed.
                    if (data[offset] < 255)
                    {
                        Value = data[offset];

                    }
                    offset += _dataLength;
                    break;

                case RecordElementType.Type:
                case RecordElementType.InOut:
                case RecordElementType.Ucnv:
                case RecordElementType.Crc:
                    Value = data[offset];
                    offset += _dataLength;
                    break;
            }

            return offset;
        }

        private double Uac(byte value)
        {
            // There are two ranges. From 0 to 20 the byte counts in steps of 5, so 10 gives 50;
            // above 20 it is the byte plus 80, so 21 gives 101 and 255 gives 335.
            if (value <= 20)
            {
                return value * 5;
            }
            return value + 80;
        }

        private double RestU(byte value)
        {
            // The same two ranges at a tenth of the scale. From 0 to 20 the step is 0.5, so 20
            // gives 10; above 20 the result is (byte + 80) / 10, so 21 gives 10.1 and 255 gives
            // 33.5.
            if (value <= 20)
            {
                return value * 0.5;
            }
            return (value + 80) * 0.1;
        }

        private double IVal(byte value)
        {
            // One unit is a tenth, so 37 gives 3.7.
            return value * 0.1;
        }

        private double Temp(byte value)
        {
            // Shifted by 100, so 0 gives -100 and 125 gives 25.
            return value - 100;
        }

    }
}

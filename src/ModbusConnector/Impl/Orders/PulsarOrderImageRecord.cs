/*
 * A record that treats received words as screen pixels. Parse splits each 32-bit word into its
 * four bytes in machine byte order and adds one element per byte, holding that byte's value, so n
 * words give 4n elements. It reads the whole array whatever the offset and returns offset
 * unchanged.
 */
using System;
using System.Text;

namespace ModbusConnector.Impl.Orders
{
    class PulsarOrderImageRecord : PulsarOrderRecord
    {
        

        public override int Parse(uint[] value, int offset)
        {
            for (var i = 0; i<value.Length;i++)
            {
                var pixels = BitConverter.GetBytes(value[i]);
                var pos = 0;
                foreach (var pixel in pixels)
                {
                    var imagePixel = new PulsarOrderImageRecordElement();
                    pos = imagePixel.Parse(pixels, pos);
                    Elements.Add(imagePixel);

                }
            }



            return offset;
        }
    }
    class PulsarOrderImageRecordElement : PulsarOrderRecordElement
    {
        public override int Parse(byte[] data, int offset)
        {
            _dataLength = 1;
            Value = data[offset];
            return offset += 1;
        }
    }
}

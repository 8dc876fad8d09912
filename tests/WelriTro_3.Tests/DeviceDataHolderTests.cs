/*
 * Tests the data holders of an EN54C device. Each test gets the additional configuration loaded
 * from an info holder whose type is set to EN54C. The tests cover parsing a register block into
 * values and packing them back, change notification, range and formatting of numeric values,
 * preview icons, and record elements. Every test calls Holders for its own set, so changing a
 * value in one test does not affect another.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Impl;
using DeviceConfigurator.Impl.Data;
using DeviceConfigurator.Impl.Data.BaseData;
using DeviceConfigurator.Impl.Data.BaseData.Graphic;
using DeviceConfigurator.Impl.Data.Containers;
using DeviceConfigurator.Interfaces;
using Xunit;

namespace WelriTro_3.Tests
{
    public class DeviceDataHolderTests
    {
        /// <summary>
        /// The startup info holder only has its type set before the lookup; the firmware and
        /// variant keep the values it was loaded with. The result is cast to DeviceDataHolder to
        /// reach StartRegister, IsInput and ParseData.
        /// </summary>
        private static DeviceDataHolder[] Holders()
        {
            var info = GlobalConfLoader.Instance.LoadStartupConfiguration(CreateDeviceType.EN54C)
                .Single(h => h.HolderDataType == DeviceDataHolderType.InfosData);
            info.DeviceDataWithType(DeviceDataType.DevType).Value = (int)PulsarDeviceType.EN54C;
            return GlobalConfLoader.Instance.LoadAdditionalConfiguration(info).Cast<DeviceDataHolder>().ToArray();
        }

        [Fact]
        public void HolderParsesItsSliceOfABlockAndPacksItBack()
        {
            var holders = Holders();
            var info = holders.Single(h => h.HolderDataType == DeviceDataHolderType.InfosData);
            // The info holder starts at register 20, so a 23-register block read from offset 0
            // puts its three values at indexes 20 to 22.
            var block = new ushort[23];
            block[20] = 3;
            block[21] = 12;
            block[22] = 1;

            // ParseData returns the end position in bits: register 23 × 16 = 368.
            var end = info.ParseData(block, 0, 0);

            Assert.Equal(23 * 16, end);
            Assert.Equal(new[] { 3.0, 12.0, 1.0 }, new[] { DeviceDataType.DevType, DeviceDataType.AppVersion, DeviceDataType.Mutation }
                .Select(t => System.Convert.ToDouble(info.DeviceDataWithType(t).Value)));
            // GetRegisterValues packs only the holder's own three registers, not the whole block.
            Assert.Equal(new ushort[] { 3, 12, 1 }, info.GetRegisterValues());

            var settings = holders.Single(h => h.IsInput && h.StartRegister == 0);
            var changes = 0;
            settings.DataChanged += (sender, value) => changes++;
            // Parsing values from the device must not raise DataChanged; only a change made
            // through Value does.
            settings.ParseData(new ushort[] { 7, 0x0101 }, 0, 0);
            Assert.Equal(0, changes);
            Assert.Equal(new ushort[] { 7, 0x0101 }, settings.GetRegisterValues());

            settings.Data[0].Value = 9;
            Assert.Equal(1, changes);
            // Setting the first value to 9 changes only the first packed register; 0x0101 stays as
            // it is.
            Assert.Equal(new ushort[] { 9, 0x0101 }, settings.GetRegisterValues());

            var bits = new BitArray(4);
            // The helpers round-trip 13 through a 4-bit array.
            Tools.SetIntToBitArray(13, bits);
            double read = 0;
            Tools.GetIntFromBitArray(ref read, bits);
            Assert.Equal(13, read);
        }

        [Fact]
        public void DataAnswersAtItsTopAndWithNoKeySelected()
        {
            var holders = Holders();
            var voltage = (DeviceData)holders.Single(h => h.HolderDataType == DeviceDataHolderType.User && !h.IsInput && h.StartRegister == 0).Data[0];
            // 32767 and 40000 both count as the maximum, so a value above the top is treated as at
            // the top.
            voltage.Value = 32767;
            Assert.True(voltage.IsMaxNumber());
            voltage.Value = 40000;
            Assert.True(voltage.IsMaxNumber());

            var mode = (DeviceData)holders.SelectMany(h => h.Data).First(d => d is IDeviceDataDictionary);
            // A dictionary value with nothing selected is not visible for key "1".
            mode.Value = null;
            Assert.False(mode.IsVisibleForValue("1"));
        }

        [Fact]
        public void PreviewAreaInUseShowsItsIcon()
        {
            var area = (GraphicDeviceData)Holders().Single(h => h.HolderDataType == DeviceDataHolderType.GraphicData).Data[0];
            var icon = new IconData();
            // The icon is only returned once the area is marked as used.
            area.ImageDataImpl.IsUsed = true;
            area.ImageDataImpl.Icons.Add(icon);

            Assert.Same(icon, area.CurrentIcon());
        }

        [Fact]
        public void RecordElementShowsItsFlagsAndKeepsItsKindInACopy()
        {
            // A ShortFlag with a hex end index shows 5 as 16 bits in two groups of eight.
            var flags = new OrderNumericDeviceData(new OrderNumericDeviceData.OrderElementCreateData { EndIndex = EndIndex.Hexa, OrderElementType = RecordElementType.ShortFlag });
            flags.Value = 5;
            Assert.Equal("00000000 00000101", flags.StringValue());

            var type = Holders().SelectMany(h => h.Data).OfType<OrderNumericDeviceData>().First(d => d.ElementType == RecordElementType.Type);
            var hidden = BindingFlags.Instance | BindingFlags.NonPublic;
            // GetCreateData and CreateCopy are non-public, so they are reached through reflection.
            // The copy is made from the original's create data.
            var data = typeof(DeviceData).GetMethod("GetCreateData", hidden).Invoke(type, null);
            var copy = (OrderNumericDeviceData)typeof(DeviceData).GetMethod("CreateCopy", hidden).Invoke(type, new[] { data });
            copy.Value = 1;
            Assert.Equal(type.Name, copy.Name);
            // The copy keeps the name and its Type kind, so value 1 shows as the event text that
            // the definitions give value 1.
            Assert.Equal("Awaria AC", copy.StringValue());
        }

        [Fact]
        public void NumericValueShowsThroughItsFormatterOnlyInRange()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // pl-PL uses a comma as the decimal separator, so the expected texts depend on this
            // culture; the previous culture is restored in finally.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pl-PL");
            try
            {
                var voltage = Holders().Single(h => h.HolderDataType == DeviceDataHolderType.User && !h.IsInput && h.StartRegister == 0).Data[0];

                voltage.Value = 2760;
                // The stored value 2760 shows as "27,60 V".
                Assert.Equal("27,60 V", voltage.StringValue());

                voltage.Value = -100;
                // A value out of range shows only "--"; Trim discards any padding around it.
                Assert.Equal("--", voltage.StringValue().Trim());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}

/*
 * Runs reading and command orders against the simulator and checks the parsed records; other tests
 * parse hand-made buffers with no device at all. Order holders are found by order number or by
 * order type and run through the fixture's RunOrder, which waits until the order reports success.
 * The parsing tests build holders from GlobalConfLoader configuration for a chosen device type and
 * feed bytes or 32-bit words to records. They check that an invalid record is dropped without
 * shifting where the next record starts.
 */
using System;
using System.Linq;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Impl.Orders;
using ModbusConnector.Interfaces;
using Xunit;

namespace WelriTro_3.Tests
{
    public class OrderTests
    {
        /// <summary>
        /// First throws when the record has no element of the given type, so a missing element
        /// fails the test rather than yielding a default.
        /// </summary>
        private static double Element(IOrderRecord record, RecordElementType type) =>
            Convert.ToDouble(record.DataElements.First(d => ((IOrderDeviceData)d).ElementType == type).Value);

        [Fact]
        public void NewDeviceReadsEventsChartAndBatteryChart()
        {
            using (var f = new DeviceFixture())
            {
                // Polls only after connecting, so that the device's failure below meets the chart read.
                f.Data(DeviceDataType.DisplayRefreshTime).Value = 60000;
                f.RunUntilConnected();
                var events = f.RunOrder(f.OrderHolder(66), OrderSubType.Events);
                Assert.Equal(8, events.Records.Count);
                Assert.Equal(100, events.Progress);
                // Event types are compared in time order, so the order in which records arrive
                // does not matter.
                Assert.Equal(new[] { 1.0, 1, 2, 2, 3, 4, 4, 5 }, events.Records.OrderBy(r => r.GetDateTime()).Select(r => Element(r, RecordElementType.Type)).ToArray());
                Assert.Equal(new DateTime(2026, 12, 7, 8, 0, 0), events.Records.Min(r => r.GetDateTime()));
                Assert.Equal(new DateTime(2026, 12, 13, 11, 30, 0), events.Records.Max(r => r.GetDateTime()));

                int requests;
                // Samples RequestCount every 500 ms until it stops changing, so no earlier request
                // is still in flight and the injected exception meets the chart read.
                do { requests = f.Simulator.RequestCount; System.Threading.Thread.Sleep(500); } while (requests != f.Simulator.RequestCount);
                // The chart order must still finish with four records after this failure.
                f.Simulator.FailNext(DeviceSimulator.FaultKind.Exception);
                var chart = f.RunOrder(f.OrderHolder(77), OrderSubType.Chart);
                Assert.Equal(4, chart.Records.Count);
                var first = chart.Records.OrderBy(r => r.GetDateTime()).First();
                Assert.Equal(new DateTime(2026, 12, 13), first.GetDateTime());
                Assert.Equal(27.3, Element(first, RecordElementType.UBat), 3);

                var battery = f.RunOrder(f.OrderHolder(68), OrderSubType.BatteryChart);
                Assert.Equal(20, battery.Records.Count);
                Assert.Equal(22, Element(battery.Records.OrderBy(r => r.GetDateTime()).First(), RecordElementType.Tbat));

                // Restoring the short refresh time lets the input change below reach
                // LastFailureIndexData; with that index at 0, the events order is expected to
                // yield no records.
                f.Data(DeviceDataType.DisplayRefreshTime).Value = 100;
                f.Simulator.SetInput(11, 0);
                DeviceFixture.WaitFor(() => Convert.ToInt32(f.Device.DataHolder(DeviceDataHolderType.LastFailureIndexData).Data[0].Value) == 0);
                Assert.Empty(f.RunOrder(f.OrderHolder(66), OrderSubType.Events).Records);
            }
        }

        [Fact]
        public void OldDeviceReadsEventsShortReportWithTimeCorrection()
        {
            using (var f = new DeviceFixture(oldDevice: true))
            {
                f.RunUntilConnected();

                var events = f.RunOrder(f.OrderHolder(66), OrderSubType.Events);
                Assert.Equal(6, events.Records.Count);
                var oldest = events.Records.OrderBy(r => r.GetDateTime()).First();
                // The gap between GetDateTime() and GetDateTime(false) is the time correction,
                // expected to be 60 seconds for the oldest record.
                Assert.Equal(TimeSpan.FromSeconds(60), oldest.GetDateTime() - oldest.GetDateTime(false));
                // Seconds are removed before comparing, so only the corrected time down to the
                // minute is checked.
                Assert.Equal(new DateTime(2026, 12, 5, 7, 1, 0), oldest.GetDateTime().AddSeconds(-oldest.GetDateTime().Second));
                Assert.Equal(new[] { 1.0, 5 }, new[] { oldest, events.Records.OrderBy(r => r.GetDateTime()).Last() }.Select(r => Element(r, RecordElementType.Type)).ToArray());

                // The short report holder is found by order type rather than number, and it is run
                // with the Events subtype.
                var shortHolder = f.Device.DeviceDataHolders.First(h => (h as IDeviceDataOrderHolder)?.TypeOrder == OrderType.ShortFailureRaport);
                var report = f.RunOrder(shortHolder, OrderSubType.Events);
                Assert.Equal(30, report.Records.Count);
                // Only the sorted set of distinct types is checked, not the order of the 30
                // records.
                Assert.Equal(new[] { 1.0, 2, 3, 4, 5 }, report.Records.Select(r => Element(r, RecordElementType.Type)).Distinct().OrderBy(t => t).ToArray());
            }
        }

        [Fact]
        public void AkkuTestCommandReachesTheDevice()
        {
            using (var f = new DeviceFixture())
            {
                f.RunUntilConnected();
                var test = f.Device.DeviceDataHolders.First(h => (h as IDeviceDataOrderHolder)?.TypeOrder == OrderType.SpecialFunc);

                f.RunOrder(test, OrderSubType.AkkuTest);

                // Exactly one received test command shows that the order reached the simulator
                // once.
                Assert.Equal(1, f.Simulator.AkkuTestCount);
            }
        }

        [Fact]
        public void InvalidEventIsDroppedWithoutShiftingTheNextRecord()
        {
            // Builds the events holder from configuration for the new device type, without a
            // device or simulator.
            var holder = GlobalConfLoader.Instance.LoadAdditionalConfiguration(Info()).First(h => (h as IDeviceDataOrderHolder)?.OrderNumber == 66);
            var order = (PulsarOrder)Connector.FactoryInstance().CreateOrder(holder);
            order.SubType = OrderSubType.Events;
            var records = order.CreateNewRecord(2);
            // Holds two records' worth of bytes, of which the first is expected to be rejected as
            // invalid.
            var bytes = new byte[] { 0, 0, 0, 100, 255, 1, 0, 0, 0, 0, 0, 200, 2, 0, 0, 0 };

            // ParseDataElements returns the offset after its record and the second record starts
            // there, so a wrong length for the invalid record would shift the second record's
            // fields.
            var offset = records[0].ParseDataElements(bytes, 0);
            records[1].ParseDataElements(bytes, offset);

            Assert.False(records[0].IsValid());
            Assert.True(records[1].IsValid());
            Assert.Equal(2, Element(records[1], RecordElementType.Type));
            // The second record's time must be 200 seconds after the base date the parser counts
            // from.
            Assert.Equal(new DateTime(2000, 1, 1).AddSeconds(200), records[1].GetDateTime());

            var info = Info();
            // Switching the info to the older type with AppVersion 5 selects the record layout
            // that is parsed from 32-bit words.
            info.DeviceDataWithType(DeviceDataType.DevType).Value = (int)PulsarDeviceType.EN54;
            info.DeviceDataWithType(DeviceDataType.AppVersion).Value = 5;
            order = (PulsarOrder)Connector.FactoryInstance().CreateOrder(GlobalConfLoader.Instance.LoadAdditionalConfiguration(info).First(h => (h as IDeviceDataOrderHolder)?.OrderNumber == 66));
            order.SubType = OrderSubType.Events;
            records = order.CreateNewRecord(2);
            // Two records of eight words each: only word 0 is set in the first record, and words 8
            // and 9 in the second.
            var words = new uint[16];
            words[0] = uint.MaxValue;
            words[8] = 200;
            words[9] = 2;

            // The invalid record must still report 8 words consumed, so the next record starts at
            // word 8.
            Assert.Equal(8, records[0].ParseDataElements(words, 0));
            records[1].ParseDataElements(words, 8);

            Assert.False(records[0].IsValid());
            Assert.True(records[1].IsValid());
            Assert.Equal(2, Element(records[1], RecordElementType.Type));
        }

        [Fact]
        public void OldRecordHeaderIsReadFromItsOwnWords()
        {
            var bytes = new byte[64];
            bytes[32] = 232; bytes[33] = 3; // Sec 1000
            bytes[36] = 3; bytes[37] = 1; // Type, InOut
            bytes[51] = 15; bytes[57] = 95; // IauxSr, TakuSr
            // Packs the bytes into sixteen 32-bit words with BitConverter, which uses the
            // machine's byte order.
            var words = Enumerable.Range(0, 16).Select(i => BitConverter.ToUInt32(bytes, 4 * i)).ToArray();
            var record = new PulsarOrderRecord();

            // The fields set from byte 32 onward lie in word 8 and later, and Parse called with 8
            // must return 16.
            Assert.Equal(16, record.Parse(words, 8));

            var elements = record.Elements.Cast<PulsarOrderRecordElement>().ToDictionary(e => e.ElementType);
            Assert.Equal(1000, elements[RecordElementType.Sec].Value);
            Assert.Equal(new[] { 3.0, 1 }, new[] { elements[RecordElementType.Type].Value, elements[RecordElementType.InOut].Value });
            Assert.Equal(1.5, elements[RecordElementType.IauxSr].Value, 3);
            // Both Value and RawValue of TakuSr are checked, which covers the conversion as well
            // as the stored byte.
            Assert.Equal(-5, elements[RecordElementType.TakuSr].Value);
            Assert.Equal(new byte[] { 251 }, elements[RecordElementType.TakuSr].RawValue);
        }

        [Fact]
        public void CancelAfterAnEmptyFirstBatchIsReported()
        {
            // An order with no data receives an empty reversed batch, which stands for a read
            // whose first batch returned nothing.
            var order = new PulsarOrder(OrderType.MemoryRead, new IDeviceData[0]);
            var cancelled = false;
            order.CancelledExecution += (sender, success) => cancelled = true;
            order.AddRecordsReversed(new IOrderRecord[0]);

            // Cancelling must raise CancelledExecution even though no records were ever added.
            order.SetCancelled(true);

            Assert.True(cancelled);
        }

        /// <summary>
        /// Loads the startup configuration for the new type, takes its info holder and sets
        /// DevType, since the additional configuration is chosen from these values.
        /// </summary>
        private static IDeviceDataHolder Info()
        {
            var info = GlobalConfLoader.Instance.LoadStartupConfiguration(CreateDeviceType.EN54C).First(h => h.HolderDataType == DeviceDataHolderType.InfosData);
            info.DeviceDataWithType(DeviceDataType.DevType).Value = (int)PulsarDeviceType.EN54C;
            return info;
        }
    }
}

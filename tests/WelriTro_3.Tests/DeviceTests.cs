/*
 * Drives the device through the fixture against the simulator and checks connection states, device
 * type detection, polled values, written settings, log events and retries after faults. Each test
 * builds its own fixture in a using block, so the device is disconnected and the simulator stopped
 * even when an assertion fails. Polling runs apart from the test thread, so most checks wait on
 * values through WaitFor rather than asserting them at once.
 */
using System;
using System.Linq;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Enums;
using ModbusConnector.Impl.Orders;
using ModbusConnector.Interfaces;
using Xunit;

namespace WelriTro_3.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void ConnectsOverModbusTcpPollsAndDisconnects()
        {
            using (var f = new DeviceFixture())
            {
                f.RunUntilConnected();

                // Only the first two recorded states are compared, so later changes while polling
                // do not affect the test.
                Assert.Equal(new[] { DeviceConnectionState.Connecting, DeviceConnectionState.Connected }, f.States.Take(2).ToArray());
                Assert.Equal(PulsarDeviceType.EN54C, f.Device.DeviceType);
                Assert.False(f.Device.IsOldDeviceType);
                Assert.Equal("EN54C", f.Data(DeviceDataType.DevTypeName).StringValue());
                // The holder is found by its name Stan, and its first value is expected to show
                // the simulator's starting reading of 2760.
                Assert.Equal(2760.0, Convert.ToDouble(f.Device.DeviceDataHolders.First(h => h.Name == "Stan").Data[0].Value));
                Assert.True(Convert.ToBoolean(f.Data(DeviceDataType.Tamper).Value));
                Assert.True(f.Device.LCDPresent);

                // The new input only arrives with a later poll, hence the wait instead of an
                // assert.
                f.Simulator.SetInput(0, 2800);
                DeviceFixture.WaitFor(() => Convert.ToDouble(f.Device.DeviceDataHolders.First(h => h.Name == "Stan").Data[0].Value) == 2800);

                f.Device.Disconnect();
                DeviceFixture.WaitFor(() => f.Device.ConnectionState == DeviceConnectionState.notConnected);
                Assert.False(f.Device.IsConnected);
            }
        }

        [Fact]
        public void OldDeviceFallsBackToRtuFramingAndTheEn54Row()
        {
            using (var f = new DeviceFixture(oldDevice: true))
            {
                f.RunUntilConnected();

                Assert.Equal(PulsarDeviceType.EN54, f.Device.DeviceType);
                Assert.True(f.Device.IsOldDeviceType);
                Assert.Equal("EN54", f.Data(DeviceDataType.DevTypeName).StringValue());
                Assert.Contains(f.Device.DeviceDataHolders, h => h.HolderDataType == DeviceDataHolderType.TimeCorrectionData);
            }
        }

        [Fact]
        public void BreakingTheConnectionEndsTheAttempt()
        {
            using (var f = new DeviceFixture(oldDevice: true))
            {
                f.Device.Run();
                DeviceFixture.WaitFor(() => f.Device.ConnectionState == DeviceConnectionState.Connecting);
                // The first request is then waiting for the answer the old device never gives.
                System.Threading.Thread.Sleep(500);
                f.Device.BreakConnection();

                DeviceFixture.WaitFor(() => f.Device.ConnectionState == DeviceConnectionState.notConnected);
                // Waits six seconds after the drop so that any late answer or retry would have had
                // time to produce Connected; the assert then checks the whole state history.
                System.Threading.Thread.Sleep(6000);
                Assert.DoesNotContain(DeviceConnectionState.Connected, f.States);
            }
        }

        [Fact]
        public void RefusedConnectionIsReported()
        {
            // Binds to port 0 to get a free port and releases it again, so the device dials a port
            // with no listener and its connection is refused.
            var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            port.Start();
            var free = ((System.Net.IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();
            using (var f = new DeviceFixture(port: free))
            {
                f.Device.Run();
                // Waiting for at least two states first makes the second wait apply to the state
                // after the attempt has started.
                DeviceFixture.WaitFor(() => f.States.Count >= 2);
                DeviceFixture.WaitFor(() => f.Device.ConnectionState == DeviceConnectionState.notConnected);

                Assert.True(f.Device.IsConnectionRefused);
                Assert.False(f.Device.IsConnected);
            }
        }

        [Fact]
        public void DeviceRefusingHighRegistersIsReadInLowRegistersMode()
        {
            using (var f = new DeviceFixture(lowRegistersOnly: true))
            {
                f.RunUntilConnected();

                // ReadOnlyLowRegisters exists only on the concrete PulsarDevice, hence the cast;
                // in this mode LCDPresent is expected to be false.
                Assert.True(((ModbusConnector.Impl.Device.PulsarDevice)f.Device).ReadOnlyLowRegisters);
                Assert.False(f.Device.LCDPresent);
                Assert.Equal(2760.0, Convert.ToDouble(f.Device.DeviceDataHolders.First(h => h.Name == "Stan").Data[0].Value));
            }
        }

        [Fact]
        public void NewSettingIsWrittenAndReadBack()
        {
            using (var f = new DeviceFixture())
            {
                f.RunUntilConnected();
                // The first user holder marked as input serves as the settings holder, and its
                // first value starts at 5.
                var settings = f.Device.DeviceDataHolders.First(h => h.IsInput && h.HolderDataType == DeviceDataHolderType.User);
                Assert.Equal(5.0, Convert.ToDouble(settings.Data[0].Value));

                // Assigning Value alone is expected to cause the write to the device.
                settings.Data[0].Value = 9;

                // Waits for holding register 0 to change, then also checks that register 1 holds
                // 257 after the write.
                DeviceFixture.WaitFor(() => f.Simulator.GetHolding(0) == 9);
                Assert.Equal(257, f.Simulator.GetHolding(1));
                // The reverse direction: a register changed in the simulator must reach the holder
                // through polling.
                f.Simulator.SetHolding(0, 11);
                DeviceFixture.WaitFor(() => Convert.ToDouble(settings.Data[0].Value) == 11);
                Assert.Equal(11, f.Simulator.GetHolding(0));
            }
        }

        [Fact]
        public void LogLinesCarryTheTransportsInputOutputAndErrors()
        {
            using (var f = new DeviceFixture())
            {
                // One bad frame is injected before connecting, so an Error line is logged
                // alongside the normal output and input lines.
                f.Simulator.FailNext(DeviceSimulator.FaultKind.BadFrame);
                f.RunUntilConnected();

                // Locked because the LogLineEvent handler adds to the same list under this lock.
                lock (f.Log)
                {
                    Assert.Contains(f.Log, l => l.Item1 == DiagnosticEventType.Output);
                    Assert.Contains(f.Log, l => l.Item1 == DiagnosticEventType.Input);
                    Assert.Contains(f.Log, l => l.Item1 == DiagnosticEventType.Error);
                }
            }
        }
            /// <summary>
            /// Each fault kind is injected in turn, and the input changes every round, so WaitFor
            /// only sees the new value once a poll has succeeded after the fault.
            /// </summary>
            [Fact]
        public void BadCrcTimeOutAndBusyAnswerAreRetried()
        {
            using (var f = new DeviceFixture(oldDevice: true))
            {
                f.RunUntilConnected();
                var stan = f.Device.DeviceDataHolders.First(h => h.Name == "Stan");
                // value is incremented before each SetInput, so the three rounds expect 2761, 2762
                // and 2763.
                ushort value = 2760;
                foreach (var fault in new[] { DeviceSimulator.FaultKind.BadFrame, DeviceSimulator.FaultKind.NoAnswer, DeviceSimulator.FaultKind.Exception })
                {
                    f.Simulator.FailNext(fault, 1, 6);
                    f.Simulator.SetInput(4, ++value);
                    DeviceFixture.WaitFor(() => Convert.ToDouble(stan.Data[0].Value) == value);
                }
                // A Disconnecting state would mean a fault dropped the connection instead of being
                // retried.
                Assert.DoesNotContain(DeviceConnectionState.Disconnecting, f.States);
            }
        }
    }
}

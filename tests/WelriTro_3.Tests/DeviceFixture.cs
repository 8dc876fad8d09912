/*
 * Pairs one device from the connector factory with a simulator it talks to, so the tests can share
 * the setup. The constructor configures the simulator and starts it unless a port is given, then
 * points the device's connection data at it. Events from the device are appended to States and
 * Log, each under a lock on its own list. RunUntilConnected, RunOrder and the tests all block
 * through WaitFor, which polls a condition until it holds or time runs out. Dispose disconnects
 * the device first and stops the simulator last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Enums;
using ModbusConnector.Interfaces;
using Xunit;

namespace WelriTro_3.Tests
{
    /// <summary>
    /// A device of the program's own factory, pointed at a simulator on a free loopback port.
    /// </summary>
    public sealed class DeviceFixture : IDisposable
    {
        public DeviceSimulator.Simulator Simulator { get; } = new DeviceSimulator.Simulator();
        public IPulsarDevice Device { get; }
        public List<DeviceConnectionState> States { get; } = new List<DeviceConnectionState>();
        public List<Tuple<DiagnosticEventType, string>> Log { get; } = new List<Tuple<DiagnosticEventType, string>>();

        public DeviceFixture(bool oldDevice = false, bool lowRegistersOnly = false, int port = 0)
        {
            Simulator.OldDevice = oldDevice;
            Simulator.LowRegistersOnly = lowRegistersOnly;
            // A nonzero port skips starting the simulator, so the device dials that port and
            // nothing answers there unless the caller provides a listener.
            if (port == 0)
                Simulator.Start(0);
            Device = Connector.FactoryInstance().CreateDevice(CreateDeviceType.EN54C);
            Device.StatusChanged += (sender, state) => { lock (States) States.Add(state); };
            Device.LogLineEvent += (sender, line, type) => { lock (Log) Log.Add(Tuple.Create(type, line)); };
            var connection = Device.DataHolder(DeviceDataHolderType.ConnectionData);
            // Port 0 means the simulator's own port, which it took when Start(0) ran above.
            connection.DeviceDataWithType(DeviceDataType.PortTCP).Value = port == 0 ? Simulator.Port : port;
            // Tests that wait for polled values rely on this short refresh time, and OrderTests
            // raises it to keep polling out of the way.
            connection.DeviceDataWithType(DeviceDataType.DisplayRefreshTime).Value = 100;
        }

        /// <summary>
        /// Checks the condition every 20 ms and throws TimeoutException once more than the given
        /// seconds have passed; a condition already true returns at once.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("condition not met");
                Thread.Sleep(20);
            }
        }

        public void RunUntilConnected()
        {
            Device.Run();
            WaitFor(() => Device.ConnectionState == DeviceConnectionState.Connected);
        }

        public IDeviceData Data(DeviceDataType type) => Device.DataByType(type);

        public IDeviceDataHolder OrderHolder(int number) =>
            Device.DeviceDataHolders.First(h => (h as IDeviceDataOrderHolder)?.OrderNumber == number);

        public IOrder RunOrder(IDeviceDataHolder holder, OrderSubType subType)
        {
            var order = Connector.FactoryInstance().CreateOrder(holder);
            order.SubType = subType;
            var finished = false;
            // finished takes the success flag, so an order that ends without success leaves it
            // false and WaitFor times out after 30 seconds instead of returning.
            order.FinishedExecution += (sender, success) => finished = success;
            Device.AddOrderToExecute(order);
            order.Execute();
            WaitFor(() => finished, 30);
            return order;
        }

        public void Dispose()
        {
            // Skips disconnecting when the device is already not connected, so a test that
            // disconnected itself does not wait a second time.
            if (Device.ConnectionState != DeviceConnectionState.notConnected)
            {
                Device.Disconnect();
                WaitFor(() => Device.ConnectionState == DeviceConnectionState.notConnected);
            }
            Simulator.Stop();
        }
    }
}

/*
 * Tests the device data model and the view models built on it. Most run against a
 * DeviceSimulator.Simulator started with Start(0) and read the port it chose from Port afterwards.
 * Connecting, reading and writing run asynchronously, so the tests wait with DeviceFixture.WaitFor
 * rather than asserting straight away. Model builds an EN54C model; Connected also starts the
 * simulator, connects and waits for the Connected state. View models get a private EventAggregator
 * and receive a device through UpdateDeviceEvent, a group through navigation, or a root group
 * through GroupNavigated. Tests that connect call Disconnect before the simulator is disposed.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DeviceConfigurator.Enums;
using ModbusConnector.Interfaces;
using Prism.Events;
using Prism.Regions;
using WelriTro_3.DataModels;
using WelriTro_3.Enums;
using WelriTro_3.Events;
using WelriTro_3.Interfaces;
using WelriTro_3.Properties;
using WelriTro_3.ViewModels;
using WelriTro_3.ViewModels.DeviceData;
using WelriTro_3.ViewModels.SynopticTable;
using Xunit;

namespace WelriTro_3.Tests
{
    public class DataModelTests
    {
        /// <summary>
        /// Builds an unconnected EN54C model named "Zasilacz" with the given TCP port and a refresh
        /// time of 100. Port 1 is used where the model must never reach the simulator.
        /// </summary>
        private static PulsarDeviceDataModel Model(int port)
        {
            var model = new PulsarDeviceDataModel(Connector.FactoryInstance().CreateDevice(CreateDeviceType.EN54C)) { Name = "Zasilacz" };
            var connection = model.DataHolder(DeviceDataHolderType.ConnectionData);
            connection.DeviceDataWithType(DeviceDataType.PortTCP).Value = port;
            connection.DeviceDataWithType(DeviceDataType.DisplayRefreshTime).Value = 100;
            return model;
        }

        /// <summary>
        /// The simulator is started before Model reads its Port, so the model uses the port chosen
        /// by Start(0).
        /// </summary>
        private static PulsarDeviceDataModel Connected(DeviceSimulator.Simulator simulator)
        {
            simulator.Start(0);
            var model = Model(simulator.Port);
            model.ConnectAndRun();
            DeviceFixture.WaitFor(() => model.DeviceDataConnectionState == DeviceModelConnectionState.Connected);
            return model;
        }

        [Fact]
        public void DeviceModelConnectsAndShowsStateFiltersAlarmAndInfo()
        {
            using (var simulator = new DeviceSimulator.Simulator())
            {
                simulator.Start(0);
                var model = Model(simulator.Port);
                // The model reports that connecting is possible before any connection is made.
                Assert.True(model.IsConnectionPossible);

                model.ConnectAndRun();
                DeviceFixture.WaitFor(() => model.DeviceDataConnectionState == DeviceModelConnectionState.Connected);

                Assert.Equal(Resources.Operational, model.State);
                Assert.Equal("EN54C", model.DeviceTypeName);
                // The first filter accepts all values (shown as 0); the other five match the event
                // values 1 to 5 from the device definitions.
                Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, model.Filters.Select(f => f.AllValues ? 0 : f.ValueToCompare).ToArray());
                var info = model.GetDeviceInfo();
                Assert.Equal("Zasilacz", info.Name);
                Assert.Contains($"127.0.0.1:{simulator.Port}", info.CurrentAddres);
                var binder = DeviceDataInterface.CreateDataBinder();
                binder.DeviceModel = model;
                // The binder takes its image and preview areas from the model it is given; three
                // graphic areas are expected for this device.
                Assert.True(System.IO.File.Exists(binder.DeviceImage));
                Assert.Equal(3, binder.GraphicHolder.Data.Count);

                // Setting input register 2 in the simulator must put the model in alarm; the
                // connection state then reads Alarm as well.
                simulator.SetInput(2, 0x07);
                DeviceFixture.WaitFor(() => model.IsAlarm);
                Assert.Equal(DeviceModelConnectionState.Alarm, model.DeviceDataConnectionState);

                model.Disconnect();
                DeviceFixture.WaitFor(() => model.DeviceDataConnectionState == DeviceModelConnectionState.NotConnected);
                // The alarm flag is cleared once the model is disconnected.
                Assert.False(model.IsAlarm);
            }
        }

        [Fact]
        public void DeviceModelIsSavedAndLoadedWithItsConnection()
        {
            // Saves a model on port 1600 inside a Member element with the Type, ID and Name fields
            // that LoadData reads back.
            var saved = Model(1600);
            var builder = new StringBuilder();
            using (var writer = XmlWriter.Create(builder))
            {
                writer.WriteStartElement("Member");
                writer.WriteElementString("Type", typeof(PulsarDeviceDataModel).Name);
                writer.WriteElementString("ID", saved.InternalId.ToString());
                writer.WriteElementString("Name", saved.Name);
                saved.SaveData(writer);
                writer.WriteEndElement();
            }
            var loaded = Model(1502);
            // Before loading, the port-1502 model's connection differs from the saved one.
            Assert.False(loaded.HasSameConnectionParameters(saved));

            loaded.LoadData(XElement.Parse(builder.ToString()));

            Assert.Equal("Zasilacz", loaded.Name);
            Assert.Equal(saved.InternalId, loaded.InternalId);
            // The port is compared as a double, since the test does not depend on which numeric
            // type Value holds after loading.
            Assert.Equal(1600.0, Convert.ToDouble(loaded.DataByType(DeviceDataType.PortTCP).Value));
            Assert.True(loaded.HasSameConnectionParameters(saved));
        }

        [Fact]
        public void ValuesChangedOnTheConfigurationTabAreWrittenUnlessTheDataRefusesThem()
        {
            using (var simulator = new DeviceSimulator.Simulator())
            {
                var model = Connected(simulator);
                // The rows of the configuration tab come from the User holders; the "Stan" rows
                // are read-only.
                var rows = model.DeviceData(DeviceDataHolderType.User);
                var setpoint = rows.Single(d => d.Name == "Wartość zadana");
                var mode = rows.Single(d => d.Name == "Tryb pracy");
                Assert.False(rows.First(d => d.HolderName == "Stan").IsEditable);
                Assert.True(setpoint.IsEditable);
                Assert.Equal(new[] { "Normalny", "Oszczędny" }, mode.Items);

                // "40000" and "abc" are both refused: the row keeps "5" and the device's register
                // 0 still holds 5, so neither bad value is written.
                setpoint.Value = "40000";
                setpoint.Value = "abc";
                Assert.Equal("5", setpoint.Value);
                Assert.Equal(5, simulator.GetHolding(0));

                // Each write is read back before the next, so no earlier read is parsed over it.
                var readBack = 0;
                // Counts reads of the "Ustawienia" holder, so each write can be checked only after
                // it has been read back.
                model.DeviceDataHolders().Single(h => h.Name == "Ustawienia").DataUpdated += h => readBack++;
                setpoint.Value = "20";
                DeviceFixture.WaitFor(() => readBack == 1);
                Assert.Equal(20, simulator.GetHolding(0));
                // Choosing "Normalny" makes register 1 read 256.
                mode.Value = "Normalny";
                DeviceFixture.WaitFor(() => readBack == 2);
                Assert.Equal(256, simulator.GetHolding(1));
                // Turning the sound signal off drops register 1 to 0, so the mode and the sound
                // signal share that register.
                rows.Single(d => d.Name == "Sygnalizacja dźwiękowa").Value = false;
                Assert.Equal(0, simulator.GetHolding(1));
                // A change made in the device shows up in the row after the next read.
                simulator.SetHolding(0, 11);
                DeviceFixture.WaitFor(() => (string)setpoint.Value == "11");
                model.Disconnect();
            }
        }

        [Fact]
        public void ConnectionPortChangedOnTheConfigurationTabIsCheckedAndUsedByTheNextConnect()
        {
            using (var simulator = new DeviceSimulator.Simulator())
            {
                simulator.Start(0);
                // The model starts on port 1; only the tab's edit can point it at the simulator.
                var model = Model(1);
                var aggregator = new EventAggregator();
                var tab = new TabConfigurationViewModel(null, aggregator);
                IPulsarDeviceDataModel verified = null;
                aggregator.GetEvent<VerifyDeviceSameConnectionParams>().Subscribe(m => verified = m);
                // Publishing the model is how the tab learns which device's holders to show.
                aggregator.GetEvent<UpdateDeviceEvent>().Publish(model);

                // Editing "Port TCP" in the "Połączenie" group must publish
                // VerifyDeviceSameConnectionParams with the edited model.
                tab.Holders.Single(h => h.Key == "Połączenie").Single(d => d.Name == "Port TCP").Value = simulator.Port.ToString();

                Assert.Same(model, verified);
                // The tab follows another device, as its status handler needs WPF.
                aggregator.GetEvent<UpdateDeviceEvent>().Publish(Model(1));
                // The connect succeeds only if the new port was stored in the model.
                model.ConnectAndRun();
                DeviceFixture.WaitFor(() => model.DeviceDataConnectionState == DeviceModelConnectionState.Connected);
                model.Disconnect();
            }
        }

        [Fact]
        public void PreviewAreasToggleTheSoundSignalAndStartTheBatteryTest()
        {
            using (var simulator = new DeviceSimulator.Simulator())
            {
                var model = Connected(simulator);
                var aggregator = new EventAggregator();
                // The preview builds its buttons from the device published on the next line.
                var preview = new TabPreviewViewModel(null, aggregator);
                aggregator.GetEvent<UpdateDeviceEvent>().Publish(model);
                bool? tested = null;
                model.AkkuTestRaisedEvent += (success, errors) => tested = success;

                var buttons = preview.RectItems.OfType<GraphicDataButtonViewModel>().ToList();
                // Only two preview areas are buttons, in the order of the sound signal and then
                // the battery test.
                Assert.Equal(new[] { "Sygnalizacja dźwiękowa", "Test akumulatora" }, buttons.Select(b => b.ConnectedData.Name));
                // The sound-signal button writes 1 into register 1.
                buttons[0].PressCommand.Execute();
                Assert.Equal(1, simulator.GetHolding(1));
                // The battery-test button starts a test in the simulator; the model reports the
                // result through AkkuTestRaisedEvent, which sets tested.
                buttons[1].PressCommand.Execute();
                DeviceFixture.WaitFor(() => tested.HasValue);

                // Exactly one test must have run, and it must report success.
                Assert.Equal(1, simulator.AkkuTestCount);
                Assert.True(tested);
                // The preview follows another device, as its status handler needs WPF.
                aggregator.GetEvent<UpdateDeviceEvent>().Publish(Model(1));
                model.Disconnect();
            }
        }

        [Fact]
        public void RootGroupHasTheEmptyIdOthersTheirOwn()
        {
            // The constructor flag decides between a root group, which has the empty id and cannot
            // be removed, and an ordinary group, which gets a new id. The string overload keeps
            // the id it is given.
            var root = new PulsarDevicesGroupDataModel(false);
            var group = new PulsarDevicesGroupDataModel(true);
            var loaded = new PulsarDevicesGroupDataModel(group.InternalId.ToString(), true);

            Assert.Equal(Guid.Empty, root.InternalId);
            Assert.False(root.CanRemove);
            Assert.NotEqual(Guid.Empty, group.InternalId);
            Assert.Equal(group.InternalId, loaded.InternalId);
            Assert.Empty(root.Members);
        }

        [Fact]
        public void GroupCommandsConnectAndDisconnectTheDevicesOfTheGroupAndItsSubgroup()
        {
            using (var simulator = new DeviceSimulator.Simulator())
            {
                simulator.Start(0);
                // Both devices connect to the same simulator port.
                var devices = new[] { Model(simulator.Port), Model(simulator.Port) };
                var group = new PulsarDevicesGroupDataModel(true);
                var subgroup = new PulsarDevicesGroupDataModel(true);
                group.Members.Add(devices[0]);
                group.Members.Add(subgroup);
                // One device sits directly in the group and one in its subgroup, so the commands
                // must reach nested members.
                subgroup.Members.Add(devices[1]);
                var view = new GroupViewModel(null, new EventAggregator());
                // The group reaches the view model through the navigation parameters under
                // DataModelNavigationKey.
                view.OnNavigatedTo(new NavigationContext(null, new NavigationParameters { { DataModelHelper.DataModelNavigationKey, group } }));

                view.ConnectGroup.Execute();
                // Connect and disconnect are asynchronous, so the test waits for every device's
                // state.
                DeviceFixture.WaitFor(() => devices.All(d => d.DeviceDataConnectionState == DeviceModelConnectionState.Connected));
                view.DisconnectGroup.Execute();
                DeviceFixture.WaitFor(() => devices.All(d => d.DeviceDataConnectionState == DeviceModelConnectionState.NotConnected));
            }
        }

        [Fact]
        public void SynopticTableFollowsTheMembersOfNestedGroups()
        {
            var aggregator = new EventAggregator();
            var table = new SynopticTableViewModel(null, aggregator);
            var root = new PulsarDevicesGroupDataModel(false) { Name = "Root" };
            var group = new PulsarDevicesGroupDataModel(true) { Name = "Hall" };
            var subgroup = new PulsarDevicesGroupDataModel(true) { Name = "Floor" };
            var device = Model(1);
            root.Members.Add(group);
            // The table is given the root before the group's members exist, so every later change
            // has to reach it through the members collections.
            aggregator.GetEvent<GroupNavigated>().Publish(root);

            group.Members.Add(device);
            group.Members.Add(subgroup);
            subgroup.Members.Add(Model(1));
            // One tile per member of the root; inside it, members keep the order in which they
            // were added.
            var tile = (SynopticTableGroupViewModel)table.Members.Single();
            var subtile = (SynopticTableGroupViewModel)tile.Members[1];
            Assert.Equal(new[] { device.InternalId, subgroup.InternalId }, tile.Members.Select(m => m.InternalId));
            // A tile's path joins the names from the root down, separated by " / ".
            Assert.Equal("Root / Hall / Floor", subtile.Path);
            Assert.Single(subtile.Members);

            // Removing a member from the data model removes its tile.
            group.Members.Remove(device);
            Assert.Equal(new[] { subgroup.InternalId }, tile.Members.Select(m => m.InternalId));
        }

        [Fact]
        public void SettingsCommandsPublishTheirEvents()
        {
            var aggregator = new EventAggregator();
            var settings = new SettingsViewModel(null, aggregator);
            var stored = 0;
            Action store = () => stored++;
            // The delegate is stored in a variable so the same instance can be unsubscribed.
            aggregator.GetEvent<StoreConfiguration>().Subscribe(store);

            settings.StoreConfiguration.Execute();
            aggregator.GetEvent<StoreConfiguration>().Unsubscribe(store);
            // After Unsubscribe the second execution reaches no handler, so the count stays at 1.
            settings.StoreConfiguration.Execute();

            Assert.Equal(1, stored);
            Assert.True(settings.LoadConfiguration.CanExecute());
        }
    }
}

/*
 * Checks the configuration loader: the device definitions, the holders each device type starts
 * with, the additional configuration chosen from an info holder's type, firmware and variant, and
 * where the loader finds its files. Most tests share GlobalConfLoader.Instance. Two tests build a
 * fresh ConfLoader after making a temporary folder, holding edited or copied files, the current
 * directory. They restore the directory and delete the folder in a finally block, so later tests
 * run in the original directory. One test goes through PulsarDeviceFactory, to see how a failed
 * lookup is reported on a real device.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Impl;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Impl.Device;
using ModbusConnector.Impl.Factory;
using ModbusConnector.Interfaces;
using Xunit;

namespace WelriTro_3.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// The shared loader; tests that need their own configuration files construct a new
        /// ConfLoader instead.
        /// </summary>
        private static IConfLoader Loader => GlobalConfLoader.Instance;

        [Fact]
        public void DeviceDefsListTheTypesWithTheirEvents()
        {
            var devices = Loader.LoadDeviceDefs().Devices;

            // Only the part before the first space is compared, and the order must be EN54C, then
            // EN54.
            Assert.Equal(new[] { "EN54C", "EN54" }, devices.Select(d => d.Name.Split(' ')[0]));
            // Every definition must list events with values 1 to 5 in that order.
            foreach (var device in devices)
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, device.Events.Select(e => e.EventValue));
            Assert.Equal("Awaria AC", devices[0].Events[0].EventShortDesc);
        }

        /// <summary>
        /// Finds the parameter whose Name child equals name and returns its Value element, so
        /// callers can read it or overwrite it in place; Single throws if the name is missing or
        /// repeated.
        /// </summary>
        private static XElement Param(XElement device, string name) =>
            device.Element("Parameters").Elements().Single(p => p.Element("Name").Value == name).Element("Value");

        [Fact]
        public void DeviceDefsTakeTheOpenRowOfTheSameVariant()
        {
            // Reads the test's own copy of the configuration; edits are saved to a temporary
            // folder, not back here.
            var doc = XDocument.Load(Path.Combine("Env", "configuration.xml"));
            var closed = doc.Descendants("Device").Single(d => Param(d, "Nazwa").Value == "EN54");
            // The variant and max version are set before the row is copied, so both rows get
            // variant 1 and the copy gets the edited values.
            Param(closed, "Mutacja").Value = "1";
            Param(closed, "Wersja max").Value = "4";
            // new XElement(closed.Parent) deep-copies the row holding the EN54 device and inserts
            // the copy right after it.
            closed.Parent.AddAfterSelf(new XElement(closed.Parent));
            // The last Device in document order; the test relies on this being the copy just
            // inserted.
            var open = doc.Descendants("Device").Last();
            // An empty max version leaves the copy open-ended. Its "Awaria AC" event text is
            // changed so the assertion can tell which row the loader used.
            Param(open, "Wersja max").Value = "";
            open.Descendants("DictValue").Elements("Value").First(v => v.Value == "Awaria AC").Value = "Awaria sieci";
            // A Guid-named folder, so runs cannot clash over the same temporary path.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "Env"));
            doc.Save(Path.Combine(dir, "Env", "configuration.xml"));
            var current = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(dir);
                // With the edited file under Env in the current directory, the EN54 definition
                // (index 1) must carry the changed event text from the open row.
                Assert.Equal("Awaria sieci", new ConfLoader().LoadDeviceDefs().Devices[1].Events[0].EventShortDesc);
            }
            finally
            {
                // The directory is restored before the delete, because a process cannot remove the
                // folder it is still working in.
                Directory.SetCurrentDirectory(current);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void StartupConfigurationGivesTheConnectionAndInfoHolders()
        {
            // The new type and the old type are loaded separately, because they place the info
            // registers differently.
            var newType = Loader.LoadStartupConfiguration(CreateDeviceType.EN54C);
            var oldType = Loader.LoadStartupConfiguration(CreateDeviceType.OldType);

            // For EN54C the holders are the connection holder first, then the info holder.
            Assert.Equal(new[] { DeviceDataHolderType.ConnectionData, DeviceDataHolderType.InfosData }, newType.Select(h => h.HolderDataType).ToArray());
            Assert.Equal(20, ((DeviceConfigurator.Impl.Data.DeviceDataHolder)newType[1]).StartRegister);
            // The old type's info block starts at register 0, while EN54C's starts at register 20.
            Assert.Equal(0, ((DeviceConfigurator.Impl.Data.DeviceDataHolder)oldType.Single(h => h.HolderDataType == DeviceDataHolderType.InfosData)).StartRegister);
            var connection = newType[0];
            // By default the connection is TCP/IP to 127.0.0.1.
            Assert.Equal(PulsarDeviceConnectionType.TCPIP, connection.DeviceDataWithType(DeviceDataType.ConnectionType).Value);
            Assert.Equal("127.0.0.1", connection.DeviceDataWithType(DeviceDataType.AddressTCP).StringValue());
        }

        /// <summary>
        /// Takes the info holder of the old type (start register 0) and writes the three lookup
        /// keys into it. LoadAdditionalConfiguration reads these keys to choose a configuration
        /// row.
        /// </summary>
        private static IDeviceDataHolder Info(int type, int version, int mutation)
        {
            var info = Loader.LoadStartupConfiguration(CreateDeviceType.OldType).Single(h => h.HolderDataType == DeviceDataHolderType.InfosData);
            info.DeviceDataWithType(DeviceDataType.DevType).Value = type;
            info.DeviceDataWithType(DeviceDataType.AppVersion).Value = version;
            info.DeviceDataWithType(DeviceDataType.Mutation).Value = mutation;
            return info;
        }

        [Fact]
        public void AdditionalConfigurationPicksTheRowByTypeFirmwareAndVariant()
        {
            var info = Info((int)PulsarDeviceType.EN54C, 12, 0);
            // A match also writes the type's name into the info holder's DevTypeName, which the
            // next line checks.
            var holders = Loader.LoadAdditionalConfiguration(info);
            Assert.Equal("EN54C", info.DeviceDataWithType(DeviceDataType.DevTypeName).StringValue());
            Assert.Contains(holders, h => h.HolderDataType == DeviceDataHolderType.LastTemperatureChartIndexData);

            info = Info((int)PulsarDeviceType.EN54, 5, 0);
            holders = Loader.LoadAdditionalConfiguration(info);
            Assert.Equal("EN54", info.DeviceDataWithType(DeviceDataType.DevTypeName).StringValue());
            Assert.Contains(holders, h => h.HolderDataType == DeviceDataHolderType.TimeCorrectionData);

            // A null result means no row matches. The three cases are EN54 with firmware 0, EN54
            // with variant 7, and DSO, which has no row in this configuration.
            Assert.Null(Loader.LoadAdditionalConfiguration(Info((int)PulsarDeviceType.EN54, 0, 0)));
            Assert.Null(Loader.LoadAdditionalConfiguration(Info((int)PulsarDeviceType.EN54, 5, 7)));
            Assert.Null(Loader.LoadAdditionalConfiguration(Info((int)PulsarDeviceType.DSO, 5, 0)));
        }

        [Fact]
        public void DeviceWithoutAMatchingRowReportsItsInfoValues()
        {
            // Builds a device through the connector factory and sets info values that no row
            // matches: EN54, firmware 5, variant 9.
            var device = (PulsarDevice)Connector.FactoryInstance().CreateDevice(CreateDeviceType.OldType);
            var info = device.DataHolder(DeviceDataHolderType.InfosData);
            info.DeviceDataWithType(DeviceDataType.DevType).Value = (int)PulsarDeviceType.EN54;
            info.DeviceDataWithType(DeviceDataType.AppVersion).Value = 5;
            info.DeviceDataWithType(DeviceDataType.Mutation).Value = 9;

            // The factory must fail with a plain Exception, not a subtype, because
            // Assert.Throws<Exception> demands the exact type.
            var error = Assert.Throws<Exception>(() => PulsarDeviceFactory.Instance().FillWithDataHolders(device));

            Assert.StartsWith("Nie znaleziono konfiguracji", error.Message);
            // The message has to name the value that failed; here that is the variant, 9.
            Assert.Contains("with value 9", error.Message);
            // The connection holder is still on the device after the failed fill.
            Assert.NotNull(device.DataHolder(DeviceDataHolderType.ConnectionData));
        }

        [Fact]
        public void LoaderInAnotherFolderTakesItsCultureAndEula()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "Env"));
            File.Copy(Path.Combine("Env", "configuration.xml"), Path.Combine(dir, "Env", "configuration.xml"));
            // An empty en-GB.lang and a minimal RTF Eula are enough for the loader to detect its
            // culture and EULA file.
            File.WriteAllText(Path.Combine(dir, "Env", "en-GB.lang"), "");
            File.WriteAllText(Path.Combine(dir, "Env", "Eula.rtf"), "{\\rtf1}");
            var current = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(dir);
                var loader = new ConfLoader();

                // The culture is expected to come from the name of the .lang file found beside the
                // configuration.
                Assert.Equal("en-GB", loader.SettingsCulture);
                Assert.EndsWith("Eula.rtf", loader.EulaFilePath);
                Assert.True(File.Exists(loader.EulaFilePath));

                // Without Env/configuration.xml the constructor must throw FileNotFoundException
                // and write its message to the console. Console.Out is captured to check that
                // message and restored in the finally block.
                File.Delete(Path.Combine(dir, "Env", "configuration.xml"));
                var output = new StringWriter();
                var console = Console.Out;
                Console.SetOut(output);
                try
                {
                    Assert.Throws<FileNotFoundException>(() => new ConfLoader());
                }
                finally
                {
                    Console.SetOut(console);
                }
                Assert.Contains("Nie znaleziono pliku konfiguracyjnego", output.ToString());

                // The configuration is then placed under Pulsar/Env, next to the bin folder that
                // PATH names. The leading semicolon gives PATH an empty first entry.
                Directory.CreateDirectory(Path.Combine(dir, "Pulsar", "Env"));
                File.Copy(Path.Combine(current, "Env", "configuration.xml"), Path.Combine(dir, "Pulsar", "Env", "configuration.xml"));
                var path = Environment.GetEnvironmentVariable("PATH");
                Environment.SetEnvironmentVariable("PATH", ";" + Path.Combine(dir, "bin"));
                try
                {
                    // The loader is expected to find the copy through the PATH entry when the
                    // current directory has no configuration file.
                    Assert.True(File.Exists(new ConfLoader().ConfFile));
                }
                finally
                {
                    // PATH is process-wide, so it is restored even if the assertion fails.
                    Environment.SetEnvironmentVariable("PATH", path);
                }
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
                Directory.Delete(dir, true);
            }
        }
    }
}

/*
 * Reads one XML configuration file, found through EnvironmentExtractor and cached in _xmlFile, and
 * turns its device descriptions into data holders filled with typed device data items. The
 * constructor must run LoadConfiguration first, because that sets the directory path used by the
 * EULA and culture lookups and by every image and icon path. Device definitions are the children
 * of AppName/Project/Members/Member elements. Each public loader picks definitions by device type,
 * version range or mutation and passes them to LoadHolders, which sends each holder to a graphic,
 * order or plain data reader. Every reader takes ParamValue elements strictly by position, so the
 * order of values in the file defines what they mean.
 */
using DeviceConfigurator.Enums;
using DeviceConfigurator.Impl.Data;
using DeviceConfigurator.Impl.Data.BaseData;
using DeviceConfigurator.Impl.DeviceDef;
using DeviceConfigurator.Interfaces;
using static DeviceConfigurator.Interfaces.DataCreator;
using DeviceConfigurator.Interfaces.DeviceDef;
using WelriTro_3.Properties;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml;
using System.Xml.Linq;

namespace DeviceConfigurator.Impl
{
	/// <summary>
	/// Keeps the parsed tree and the file location between calls; every loader other than
	/// LoadConfiguration reads _xmlFile and expects it to be set already.
	/// </summary>
	public class ConfLoader : IConfLoader
	{
		/// <summary>
		/// Null until LoadConfiguration succeeds; after that the cached tree is returned and the
		/// file is not read again.
		/// </summary>
		private XElement _xmlFile;

		private string _confDirectoryPath;

		private string _confFile;

		private EnvironmentExtractor _envExtractor = new EnvironmentExtractor();

		private CurrentCultureExtractor _cultureExtractor = new CurrentCultureExtractor();

		/// <summary>
		/// Holds pl-PL until the constructor's ExtractCulture call replaces it with whatever
		/// CurrentCultureExtractor returns.
		/// </summary>
		public string SettingsCulture
		{
			get;
			private set;
		} = "pl-PL";


		/// <summary>
		/// Assigning this after construction does not rerun the EULA or culture lookups, which have
		/// already read it, but it does change the base folder for image and icon paths built
		/// later.
		/// </summary>
		public string ConfDirectoryPath
		{
			get
			{
				return _confDirectoryPath;
			}
			set
			{
				_confDirectoryPath = value;
			}
		}

		public string ConfFile
		{
			get
			{
				return _confFile;
			}
			set
			{
				_confFile = value;
			}
		}

		public string EulaFilePath
		{
			get;
			private set;
		}

		/// <summary>
		/// The order is required: LoadConfiguration fills _confDirectoryPath, and the two extract
		/// calls pass that path on to their extractors.
		/// </summary>
		public ConfLoader()
		{
			_xmlFile = LoadConfiguration();
			ExtractEula();
			ExtractCulture();
		}

		protected void ExtractEula()
		{
			EulaFileExtractor eulaFileExtractor = new EulaFileExtractor();
			eulaFileExtractor.ConfDirectoryPath = ConfDirectoryPath;
			EulaFilePath = eulaFileExtractor.ExtractEulaPath();
		}

		protected void ExtractCulture()
		{
			_cultureExtractor.ConfPath = ConfDirectoryPath;
			SettingsCulture = _cultureExtractor.ExtractCulture();
		}

		public XElement LoadConfiguration()
		{
			// Caches the tree, so a second call returns the same XElement and keeps the file and
			// directory paths found the first time.
			if (_xmlFile == null)
			{
				_confFile = FindConfigurationFile();
				_confDirectoryPath = Path.GetDirectoryName(_confFile);
				// XmlReader.Create runs outside the try, so a failure to open the file is neither
				// logged nor shown here; parse failures inside the try are written to the console,
				// shown in a message box and rethrown.
				using (XmlReader reader = XmlReader.Create(_confFile))
				{
					try
					{
						_xmlFile = XElement.Load(reader);
						return _xmlFile;
					}
					catch (Exception ex)
					{
						Console.WriteLine($"LoadConfiguration {ex.StackTrace}");
						MessageBox.Show(ex.Message);
						throw;
					}
				}
			}
			return _xmlFile;
		}

		public string FindConfigurationFile()
		{
			return _envExtractor.FindConfigurationFile();
		}

		/// <summary>
		/// Yields the Member elements under AppName/Project/Members; callers then take the children
		/// of these elements as the individual device definitions.
		/// </summary>
		private IEnumerable<XElement> LoadDevices()
		{
			return from el in _xmlFile.Element(Keys.AppName).Elements(Keys.Project).Elements(Keys.Members)
				.Elements(Keys.Member)
				select el;
		}

		/// <summary>
		/// Loads only the ConnectionData and InfosData holders of the first definition whose device
		/// type maps to deviceType, so they are available before the device itself has been
		/// identified.
		/// </summary>
		public IList<IDeviceDataHolder> LoadStartupConfiguration(CreateDeviceType deviceType)
		{
			IEnumerable<XElement> devDef = LoadDevices();
			XElement element = FindDevConfiguration(deviceType, devDef);
			return LoadHolders(element, new List<DeviceDataHolderType>
			{
				DeviceDataHolderType.ConnectionData,
				DeviceDataHolderType.InfosData
			});
		}

		private XElement FindDevConfiguration(CreateDeviceType deviceType, IEnumerable<XElement> devDef)
		{
			IEnumerator<XElement> enumerator = devDef.Elements().GetEnumerator();
			while (enumerator.MoveNext())
			{
				// For each definition, looks for the Parameter whose ParamName holds the exact
				// literal below; its ParamValue sibling must contain a PulsarDeviceType member
				// name.
				IEnumerator<XElement> parameters = enumerator.Current.Element(Keys.Parameters).Elements(Keys.Parameter).GetEnumerator();
				while (parameters.MoveNext())
				{
					XElement paramName = parameters.Current.Element(Keys.ParamName);
					if (!(paramName.Value == "Rodzaj urządzenia"))
					{
						continue;
					}
					PulsarDeviceType pulsarDeviceType = (PulsarDeviceType)Enum.Parse(typeof(PulsarDeviceType), paramName.ElementsAfterSelf(Keys.ParamValue).FirstOrDefault().Value);
					// Starts at OldType, so any device type not listed in the switch also counts
					// as OldType. Example: a value of EN54 maps to OldType and matches a request
					// for OldType, while EN54C matches only a request for EN54C.
					CreateDeviceType createDeviceType = CreateDeviceType.OldType;
					switch (pulsarDeviceType)
					{
					case PulsarDeviceType.PSBEN:
					case PulsarDeviceType.EN54:
						createDeviceType = CreateDeviceType.OldType;
						break;
					case PulsarDeviceType.EN54C:
						createDeviceType = CreateDeviceType.EN54C;
						break;
					case PulsarDeviceType.DSO:
						createDeviceType = CreateDeviceType.DSO;
						break;
					}
					if (deviceType == createDeviceType)
					{
						// The first match in document order wins; later definitions of the same
						// kind are ignored, and the method returns null if nothing matches.
						return enumerator.Current;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// A holder is skipped when its type is in exceptHolderTypes, or when acceptHolderTypes is
		/// given and does not contain it; with both lists null, every holder is loaded.
		/// </summary>
		private IList<IDeviceDataHolder> LoadHolders(XElement deviceElement, List<DeviceDataHolderType> acceptHolderTypes = null, List<DeviceDataHolderType> exceptHolderTypes = null)
		{
			List<IDeviceDataHolder> holders = new List<IDeviceDataHolder>();
			// Each child of Members/Member is one holder; its ID attribute must be a GUID string
			// or Guid.Parse throws.
			IEnumerator<XElement> enumerator = deviceElement.Elements(Keys.Members).Elements(Keys.Member).Elements().GetEnumerator();
			while (enumerator.MoveNext())
			{
				string internalId = enumerator.Current.Attribute(Keys.ID).Value;
				IEnumerator<XElement> paramValues = enumerator.Current.Elements(Keys.Parameters).Elements(Keys.Parameter).Elements(Keys.ParamValue)
					.GetEnumerator();
				// The first two values are always the holder name and the DeviceDataHolderType
				// member name; Enum.Parse throws on an unknown name.
				paramValues.MoveNext();
				string name = paramValues.Current.Value;
				paramValues.MoveNext();
				DeviceDataHolderType deviceDataHolderType = (DeviceDataHolderType)Enum.Parse(typeof(DeviceDataHolderType), paramValues.Current.Value);
				// Example: with the accept list ConnectionData and InfosData, a GraphicData holder
				// is skipped here, before any of its values beyond the first two are read.
				if ((exceptHolderTypes != null && exceptHolderTypes.Contains(deviceDataHolderType)) || (acceptHolderTypes != null && !acceptHolderTypes.Contains(deviceDataHolderType)))
				{
					continue;
				}
				// The meaning of the third value depends on the holder type: an image file name,
				// an order number, or a start register.
				paramValues.MoveNext();
				Data.DeviceDataHolder deviceDataHolder = null;
				if (deviceDataHolderType == DeviceDataHolderType.GraphicData)
				{
					string imageFile = paramValues.Current.Value;
					Data.GraphicDeviceDataHolder.GraphicCreator graphicCreator = new Data.GraphicDeviceDataHolder.GraphicCreator();
					graphicCreator.Type = deviceDataHolderType;
					graphicCreator.Name = name;
					graphicCreator.InternalId = Guid.Parse(internalId);
					// Joins the configuration directory and the file name with the platform
					// separator, so image files are resolved next to the configuration file.
					graphicCreator.ImagePath = $"{_confDirectoryPath}{Path.DirectorySeparatorChar}{imageFile}";
					Data.GraphicDeviceDataHolder graphicDeviceDataHolder = new Data.GraphicDeviceDataHolder(graphicCreator);
					LoadGraphicDeviceData(graphicDeviceDataHolder, enumerator.Current);
					deviceDataHolder = graphicDeviceDataHolder;
				}
				else if (deviceDataHolderType == DeviceDataHolderType.Order)
				{
					string orderNumber = paramValues.Current.Value;
					paramValues.MoveNext();
					OrderType typeOrder = (OrderType)Enum.Parse(typeof(OrderType), paramValues.Current.Value);
					DeviceDataOrder.OrderCreator orderCreator = new DeviceDataOrder.OrderCreator();
					orderCreator.Type = deviceDataHolderType;
					orderCreator.Name = name;
					orderCreator.OrderNumber = int.Parse(orderNumber);
					orderCreator.TypeOrder = typeOrder;
					orderCreator.InternalId = Guid.Parse(internalId);
					DeviceDataOrder deviceDataOrder = new DeviceDataOrder(orderCreator);
					LoadOrderDeviceData(deviceDataOrder, enumerator.Current);
					deviceDataHolder = deviceDataOrder;
				}
				else
				{
					string startRegister = paramValues.Current.Value;
					paramValues.MoveNext();
					// Only the exact text "1" gives true; "true", "01" or an empty value all give
					// false.
					bool isInput = paramValues.Current.Value == "1";
					paramValues.MoveNext();
					bool isHigh = paramValues.Current.Value == "1";
					Data.DeviceDataHolder.Creator creator = new Data.DeviceDataHolder.Creator();
					creator.Type = deviceDataHolderType;
					creator.Name = name;
					creator.StartRegister = int.Parse(startRegister);
					creator.IsInput = isInput;
					creator.InternalId = Guid.Parse(internalId);
					creator.IsHigh = isHigh;
					deviceDataHolder = new Data.DeviceDataHolder(creator);
					LoadDeviceData(deviceDataHolder, enumerator.Current);
				}
				holders.Add(deviceDataHolder);
			}
			return holders;
		}

		private void LoadOrderDeviceData(IDeviceDataHolder holder, XElement xml)
		{
			// Each order element is the DataDescendant of a Member, with values in the order name,
			// end index, record element type, visible, invert long registers and swap bytes.
			IEnumerator<XElement> enumerator = xml.Elements(Keys.Members).Elements(Keys.Member).GetEnumerator();
			while (enumerator.MoveNext())
			{
				XElement dataMember = enumerator.Current.Element(Keys.DataDescendant);
				string internalId = dataMember.Attribute(Keys.ID).Value;
				IEnumerator<XElement> paramValues = dataMember.Elements(Keys.Parameters).Elements(Keys.Parameter).Elements(Keys.ParamValue)
					.GetEnumerator();
				paramValues.MoveNext();
				string name = paramValues.Current.Value;
				paramValues.MoveNext();
				int endIndexNumber = int.Parse(paramValues.Current.Value);
				// A stored -1 becomes EndIndex.Infinity; any other number is cast directly, e.g. 4
				// becomes (EndIndex)4 whether or not that is a named member.
				EndIndex endIndex = (EndIndex)((endIndexNumber == -1) ? (int)EndIndex.Infinity : endIndexNumber);
				paramValues.MoveNext();
				RecordElementType orderElementType = (RecordElementType)Enum.Parse(typeof(RecordElementType), paramValues.Current.Value);
				paramValues.MoveNext();
				bool isVisible = paramValues.Current.Value == "1";
				paramValues.MoveNext();
				bool invertDataInLongRegisters = paramValues.Current.Value == "1";
				paramValues.MoveNext();
				bool swapBytes = paramValues.Current.Value == "1";
				OrderNumericDeviceData.OrderElementCreateData orderElementCreateData = new OrderNumericDeviceData.OrderElementCreateData();
				orderElementCreateData.DeviceDataType = DeviceDataType.User;
				orderElementCreateData.EndIndex = endIndex;
				orderElementCreateData.Name = name;
				orderElementCreateData.OrderElementType = orderElementType;
				orderElementCreateData.InternalId = Guid.Parse(internalId);
				orderElementCreateData.IsVisible = isVisible;
				orderElementCreateData.InvertDataInLongRegisters = invertDataInLongRegisters;
				orderElementCreateData.SwapBytes = swapBytes;
				Dictionary<string, string> dictionary = CreateDictionary(dataMember);
				// The dictionary is optional; when present, every key must parse as an int, e.g.
				// "12" becomes 12, and a non-numeric key throws FormatException.
				if (dictionary != null)
				{
					orderElementCreateData.ValuesDictionary = new Dictionary<int, string>();
					Dictionary<string, string>.Enumerator entries = dictionary.GetEnumerator();
					while (entries.MoveNext())
					{
						orderElementCreateData.ValuesDictionary.Add(int.Parse(entries.Current.Key), entries.Current.Value);
					}
				}
				Data.BaseData.DeviceData deviceData = new OrderNumericDeviceData(orderElementCreateData);
				// Order elements get no formatter and are added with false as the second argument,
				// unlike graphic items, which pass true.
				deviceData.Formatter = null;
				try
				{
					holder.AddDeviceData(deviceData, false);
				}
				catch (Exception)
				{
					throw;
				}
			}
		}

		/// <summary>
		/// The first ParamValue of the Dict section is a flag: only "1" builds the dictionary, and
		/// any other value returns null. The Dict section must exist with at least one value, and a
		/// repeated DictKey makes Add throw.
		/// </summary>
		private Dictionary<string, string> CreateDictionary(XElement dataMember)
		{
			Dictionary<string, string> dictionary = null;
			IEnumerator<XElement> enumerator = dataMember.Elements(Keys.Dict).Elements(Keys.Parameters).Elements(Keys.Parameter)
				.Elements(Keys.ParamValue)
				.GetEnumerator();
			enumerator.MoveNext();
			if (enumerator.Current.Value == "1")
			{
				dictionary = new Dictionary<string, string>();
				IEnumerator<XElement> dictValues = dataMember.Elements(Keys.Dict).Elements(Keys.DictValues).Elements(Keys.DictValue)
					.GetEnumerator();
				while (dictValues.MoveNext())
				{
					string key = dictValues.Current.Element(Keys.DictKey).Value;
					string value = dictValues.Current.Element(Keys.DictVal).Value;
					dictionary.Add(key, value);
				}
			}
			return dictionary;
		}

		/// <summary>
		/// Uses the same flag pattern as CreateDictionary: a first value other than "1" returns
		/// null; otherwise the remaining ten values are read in fixed order, from prefix to
		/// empty-value visibility.
		/// </summary>
		private IDeviceDataFormatter ReadFormatter(XElement dataMember)
		{
			IDeviceDataFormatter result = null;
			IEnumerator<XElement> enumerator = dataMember.Elements(Keys.Formatter).Elements(Keys.Parameters).Elements(Keys.Parameter)
				.Elements(Keys.ParamValue)
				.GetEnumerator();
			enumerator.MoveNext();
			if (enumerator.Current.Value == "1")
			{
				try
				{
					result = new DeviceDataFormatter();
					enumerator.MoveNext();
					result.Prefix = enumerator.Current.Value;
					enumerator.MoveNext();
					result.PrefixVisibleWhenEmpty = IteratorToBool(enumerator);
					enumerator.MoveNext();
					result.Suffix = enumerator.Current.Value;
					enumerator.MoveNext();
					result.SuffixVisibleWhenEmpty = IteratorToBool(enumerator);
					enumerator.MoveNext();
					result.EmptyValueStr = enumerator.Current.Value;
					enumerator.MoveNext();
					result.DecimalSeparator = enumerator.Current.Value;
					enumerator.MoveNext();
					result.Precision = int.Parse(enumerator.Current.Value);
					enumerator.MoveNext();
					result.Padding = int.Parse(enumerator.Current.Value);
					enumerator.MoveNext();
					// Factor uses the invariant culture, so "0.5" reads as one half even when the
					// current culture uses a decimal comma; Precision and Padding go through
					// int.Parse with the current culture.
					result.Factor = double.Parse(enumerator.Current.Value, CultureInfo.InvariantCulture);
					enumerator.MoveNext();
					result.IsEmptyValueVisible = enumerator.Current.Value == "1";
					// Every formatter read from the file has EmptyStringOutOfRange set to true;
					// the file has no value for it.
					result.EmptyStringOutOfRange = true;
				}
				catch (Exception ex)
				{
					Console.WriteLine($"{nameof(ReadFormatter)} {ex.StackTrace}");
					throw;
				}
			}
			return result;
		}

		/// <summary>
		/// The outer catch logs only the message and rethrows, so any failing item stops the whole
		/// holder and, through LoadHolders, the whole load.
		/// </summary>
		private void LoadDeviceData(IDeviceDataHolder holder, XElement xml)
		{
			try
			{
				IEnumerator<XElement> enumerator = xml.Elements(Keys.Members).Elements(Keys.Member).GetEnumerator();
				while (enumerator.MoveNext())
				{
					XElement dataMember = enumerator.Current.Element(Keys.DataDescendant);
					string internalId = dataMember.Attribute(Keys.ID).Value;
					IEnumerator<XElement> paramValues = dataMember.Elements(Keys.Parameters).Elements(Keys.Parameter).Elements(Keys.ParamValue)
						.GetEnumerator();
					// Positional order: name, input type, end index, auto update, fire event on
					// change, data type, group view index, synoptic table index, error code.
					paramValues.MoveNext();
					string name = paramValues.Current.Value;
					paramValues.MoveNext();
					DeviceDataInputType deviceDataInputType = (DeviceDataInputType)Enum.Parse(typeof(DeviceDataInputType), paramValues.Current.Value);
					paramValues.MoveNext();
					EndIndex endIndex = (EndIndex)Enum.Parse(typeof(EndIndex), paramValues.Current.Value);
					paramValues.MoveNext();
					bool isAutoUpdate = paramValues.Current.Value == "1";
					paramValues.MoveNext();
					bool fireEventWhenChanged = paramValues.Current.Value == "1";
					paramValues.MoveNext();
					DeviceDataType deviceDataType = (DeviceDataType)Enum.Parse(typeof(DeviceDataType), paramValues.Current.Value);
					paramValues.MoveNext();
					int indexInGroupview = int.Parse(paramValues.Current.Value);
					paramValues.MoveNext();
					int indexInSynopticTableView = int.Parse(paramValues.Current.Value);
					paramValues.MoveNext();
					int errorCode = int.Parse(paramValues.Current.Value);
					CreateData createData = new CreateData();
					createData.DeviceDataType = deviceDataType;
					createData.EndIndex = endIndex;
					createData.IsAutoUpdate = isAutoUpdate;
					createData.IndexInGroupview = indexInGroupview;
					createData.IndexInSynopticTableView = indexInSynopticTableView;
					createData.ErrorCode = errorCode;
					createData.Name = name;
					createData.InternalId = Guid.Parse(internalId);
					Data.BaseData.DeviceData deviceData = null;
					// The formatter is read before the item exists and attached after the switch,
					// whatever the input type.
					IDeviceDataFormatter formatter = ReadFormatter(dataMember);
					// The Depend section holds four values: has dependants, visible-dependent
					// flag, the GUID this item depends on (empty for none) and the value that
					// controls visibility.
					IEnumerator<XElement> sectionValues = dataMember.Elements(Keys.Depend).Elements(Keys.Parameters).Elements(Keys.Parameter)
						.Elements(Keys.ParamValue)
						.GetEnumerator();
					sectionValues.MoveNext();
					bool hasDependants = sectionValues.Current.Value == "1";
					sectionValues.MoveNext();
					bool isVisibleDependent = sectionValues.Current.Value == "1";
					sectionValues.MoveNext();
					string dependencyOf = sectionValues.Current.Value;
					sectionValues.MoveNext();
					string visibleDataValue = sectionValues.Current.Value;
					// The Val section is read for every input type, so max, min, step and the
					// numeric default must parse even for types that ignore them; only numeric
					// types use the range, and only text uses the string default.
					sectionValues = dataMember.Elements(Keys.Val).Elements(Keys.Parameters).Elements(Keys.Parameter)
						.Elements(Keys.ParamValue)
						.GetEnumerator();
					sectionValues.MoveNext();
					// The order in the file is max, min, step, as DeviceDataRange takes them.
					int max = int.Parse(sectionValues.Current.Value);
					sectionValues.MoveNext();
					int min = int.Parse(sectionValues.Current.Value);
					sectionValues.MoveNext();
					int step = int.Parse(sectionValues.Current.Value);
					sectionValues.MoveNext();
					double defaultValue = double.Parse(sectionValues.Current.Value, CultureInfo.InvariantCulture);
					sectionValues.MoveNext();
					string defaultStrValue = sectionValues.Current.Value;
					switch (deviceDataInputType)
					{
					case DeviceDataInputType.numeric:
					case DeviceDataInputType.nspin:
						// The parsed default becomes both the creation default and the starting
						// Value.
						createData.DefaultValue = defaultValue;
						deviceData = new NumericDeviceData(createData);
						deviceData.Value = defaultValue;
						deviceData.Range = new DeviceDataRange(max, min, step);
						break;
					case DeviceDataInputType.enumT:
					{
						IEnumerator<XElement> enumValues = dataMember.Elements(Keys.Enum).Elements(Keys.Parameters).Elements(Keys.Parameter)
							.Elements(Keys.ParamValue)
							.GetEnumerator();
						enumValues.MoveNext();
						// The first Enum value is read and discarded; the second is the type name
						// that Tools.GetEnumType resolves.
						_ = enumValues.Current.Value;
						enumValues.MoveNext();
						string enumTypeName = enumValues.Current.Value;
						try
						{
							Type enumType = Tools.GetEnumType(enumTypeName);
							Type type = typeof(EnumDeviceData<>).MakeGenericType(enumType);
							// Uses the name of the field at index 1 of GetFields() as both the
							// default and the starting value; an enum type with no declared
							// members throws IndexOutOfRangeException here, which the catch logs
							// and rethrows.
							createData.DefaultValue = enumType.GetFields()[1].Name;
							deviceData = (Data.BaseData.DeviceData)Activator.CreateInstance(type, createData);
							deviceData.Value = enumType.GetFields()[1].Name;
						}
						catch (Exception ex)
						{
							Console.WriteLine($"Could not create enum field \"{name}\" cause to {ex.Message}");
							throw;
						}
						break;
					}
					case DeviceDataInputType.dict:
					{
						// Port and speed lists are built at load time instead of being read from
						// the file; every other dict item takes its entries from its own Dict
						// section.
						Dictionary<string, string> dictionaryT = new Dictionary<string, string>();
						switch (deviceDataType)
						{
						case DeviceDataType.PortRTU:
						{
							dictionaryT.Add("AUTO", "AUTO");
							// Lists the serial ports present on this machine at load time, after
							// the AUTO entry.
							string[] portNames = SerialPort.GetPortNames();
							foreach (string portName in portNames)
							{
								dictionaryT.Add(portName, portName);
							}
							break;
						}
						case DeviceDataType.SpeedRTU:
						{
							dictionaryT.Add("AUTO", "AUTO");
							foreach (object baudRate in Enum.GetValues(typeof(BaudRates)))
							{
								// Each BaudRates member is cast to int and its decimal text is
								// used as both key and label, e.g. a member with value 9600 gives
								// the pair "9600"/"9600".
								dictionaryT.Add(((int)baudRate).ToString(), ((int)baudRate).ToString());
							}
							break;
						}
						default:
							// The item's Dict flag must be "1" here; otherwise CreateDictionary
							// returns null and the Keys.First calls below fail.
							dictionaryT = CreateDictionary(dataMember);
							break;
						}
						deviceData = new DictionaryDeviceData<string>(new CreateDictionaryData<string>(createData)
						{
							DictionaryT = dictionaryT,
							DefaultValue = dictionaryT.Keys.First()
						});
						// The first key the dictionary enumerates becomes both the default and the
						// starting value.
						deviceData.Value = dictionaryT.Keys.First();
						break;
					}
					case DeviceDataInputType.text:
						createData.DefaultValue = defaultStrValue;
						deviceData = new StringDeviceData(createData);
						deviceData.Value = defaultStrValue;
						break;
					case DeviceDataInputType.checkT:
						// Any nonzero numeric default means checked: 1 gives true and 0 gives
						// false.
						createData.DefaultValue = defaultValue != 0.0;
						deviceData = new BooleanSwitchDeviceData(createData);
						deviceData.Value = (defaultValue != 0.0);
						break;
					// Both info items and unknown input types throw; the outer catch logs the
					// message and rethrows, ending the load.
					case DeviceDataInputType.info:
						throw new NotImplementedException($"{deviceDataInputType}");
					default:
						throw new NotImplementedException($"Unknown input type {deviceDataInputType}");
					}
					// These properties are set the same way for every input type after the
					// concrete item exists.
					deviceData.InternalId = Guid.Parse(internalId);
					deviceData.Formatter = formatter;
					deviceData.HasDependants = hasDependants;
					deviceData.VisibleDataValue = visibleDataValue;
					deviceData.IsVisibleDependent = isVisibleDependent;
					// An empty dependency value leaves DependencyOf unset; anything else must be a
					// valid GUID.
					if (!string.IsNullOrEmpty(dependencyOf))
					{
						deviceData.DependencyOf = Guid.Parse(dependencyOf);
					}
					deviceData.InputType = deviceDataInputType;
					// Called after all values are assigned, so whatever change state those
					// assignments recorded is cleared before the item reaches its holder.
					deviceData.ResetChangedState();
					// Per-item logging happens only when the global DataLogsOn switch is set.
					if (GlobalSettings.Instance.DataLogsOn)
					{
						Console.WriteLine($"Dodaję {deviceData.Name} o typie {deviceData.DataType} do {holder.Name} z {holder.HolderDataType}");
					}
					try
					{
						// Passes the fire-event flag read from the file through to the holder.
						holder.AddDeviceData(deviceData, fireEventWhenChanged);
					}
					catch (Exception ex)
					{
						Console.WriteLine(ex.StackTrace);
						throw;
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				throw;
			}
		}

		/// <summary>
		/// Graphic items take their values in the order name, X, Y, holder GUID, data GUID, two
		/// values stepped over unread, font family, font size, always-on-top flag and group name.
		/// </summary>
		private void LoadGraphicDeviceData(IDeviceDataHolder holder, XElement xml)
		{
			IEnumerator<XElement> enumerator = xml.Elements(Keys.Members).Elements(Keys.Member).GetEnumerator();
			while (enumerator.MoveNext())
			{
				XElement dataMember = enumerator.Current.Element(Keys.DataDescendant);
				string internalId = dataMember.Attribute(Keys.ID).Value;
				IEnumerator<XElement> paramValues = dataMember.Elements(Keys.Parameters).Elements(Keys.Parameter).Elements(Keys.ParamValue)
					.GetEnumerator();
				paramValues.MoveNext();
				string name = paramValues.Current.Value;
				paramValues.MoveNext();
				string x = paramValues.Current.Value;
				paramValues.MoveNext();
				string y = paramValues.Current.Value;
				paramValues.MoveNext();
				string holderId = paramValues.Current.Value;
				paramValues.MoveNext();
				string dataId = paramValues.Current.Value;
				// Moves past the sixth and seventh values, so fontFamily comes from the eighth.
				paramValues.MoveNext();
				paramValues.MoveNext();
				paramValues.MoveNext();
				string fontFamily = paramValues.Current.Value;
				paramValues.MoveNext();
				string fontSize = paramValues.Current.Value;
				paramValues.MoveNext();
				bool alwaysOnTopInGroup = IteratorToBool(paramValues);
				paramValues.MoveNext();
				string groupName = paramValues.Current.Value;
				Data.BaseData.GraphicDeviceData.GraphicDataCreator graphicDataCreator = new Data.BaseData.GraphicDeviceData.GraphicDataCreator();
				// Graphic items always get the User data type, an infinite end index and auto
				// update; none of these is read from the file.
				graphicDataCreator.DeviceDataType = DeviceDataType.User;
				graphicDataCreator.EndIndex = EndIndex.Infinity;
				graphicDataCreator.IsAutoUpdate = true;
				graphicDataCreator.InternalId = Guid.Parse(internalId);
				graphicDataCreator.AlwaysOnTopInGroup = alwaysOnTopInGroup;
				graphicDataCreator.GroupName = groupName;
				// Whitespace is stripped before parsing with the invariant culture, e.g. " 12.5 "
				// becomes 12.5 and "1 024.5" becomes 1024.5.
				graphicDataCreator.X = double.Parse(RemoveWhiteSpaces(x), CultureInfo.InvariantCulture);
				graphicDataCreator.Y = double.Parse(RemoveWhiteSpaces(y), CultureInfo.InvariantCulture);
				// Holder and data GUIDs are optional; empty text leaves them unset.
				if (!string.IsNullOrEmpty(holderId))
				{
					graphicDataCreator.HolderId = Guid.Parse(holderId);
				}
				if (!string.IsNullOrEmpty(dataId))
				{
					graphicDataCreator.DataId = Guid.Parse(dataId);
				}
				graphicDataCreator.FontFamily = fontFamily;
				graphicDataCreator.FontSize = double.Parse(fontSize, CultureInfo.InvariantCulture);
				graphicDataCreator.ImageData = LoadImageData(dataMember.Element(Keys.ImageData));
				graphicDataCreator.Name = name;
				Data.BaseData.DeviceData deviceData = new Data.BaseData.GraphicDeviceData(graphicDataCreator);
				try
				{
					// Graphic items are added with true as the second argument, unlike order
					// elements.
					holder.AddDeviceData(deviceData, true);
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.StackTrace);
					throw;
				}
			}
		}

		/// <summary>
		/// char.IsWhiteSpace removes tabs, line breaks and other Unicode spaces as well as plain
		/// spaces, wherever they appear in the string.
		/// </summary>
		private string RemoveWhiteSpaces(string src)
		{
			return new string((from c in src
				where !char.IsWhiteSpace(c)
				select c).ToArray());
		}

		/// <summary>
		/// Reads, in order, the used flag, height, width, text and frame flag from the ImageData
		/// element, then its icons.
		/// </summary>
		private Data.BaseData.Graphic.ImageData LoadImageData(XElement xml)
		{
			Data.BaseData.Graphic.ImageData imageData = new Data.BaseData.Graphic.ImageData();
			IEnumerator<XElement> enumerator = xml.Elements(Keys.Parameters).Elements(Keys.Parameter).Elements(Keys.ParamValue)
				.GetEnumerator();
			enumerator.MoveNext();
			imageData.IsUsed = IteratorToBool(enumerator);
			enumerator.MoveNext();
			imageData.Height = double.Parse(enumerator.Current.Value, CultureInfo.InvariantCulture);
			enumerator.MoveNext();
			imageData.Width = double.Parse(enumerator.Current.Value, CultureInfo.InvariantCulture);
			enumerator.MoveNext();
			imageData.Text = enumerator.Current.Value;
			enumerator.MoveNext();
			imageData.DrawFrame = IteratorToBool(enumerator);
			LoadIconsToImage(imageData, xml);
			return imageData;
		}

		private void LoadIconsToImage(Data.BaseData.Graphic.ImageData imageData, XElement xml)
		{
			// Needs a Members child even when there are no icons, because Element returns null
			// when it is absent; each Member gives one icon, added in document order.
			IEnumerable<XElement> members = xml.Element(Keys.Members).Elements(Keys.Member);
			IEnumerator<XElement> enumerator = members.GetEnumerator();
			while (enumerator.MoveNext())
			{
				imageData.Icons.Add(LoadIcon(enumerator.Current));
			}
		}

		/// <summary>
		/// Icon values come in the order image file, text, minimum, maximum, blinkable, blink and
		/// error indicator; the image path is joined to the configuration directory like holder
		/// images.
		/// </summary>
		private Data.BaseData.Graphic.IconData LoadIcon(XElement xml)
		{
			Data.BaseData.Graphic.IconData iconData = new Data.BaseData.Graphic.IconData();
			IEnumerator<XElement> enumerator = xml.Element(Keys.DataDescendant).Element(Keys.Parameters).Elements(Keys.Parameter)
				.Elements(Keys.ParamValue)
				.GetEnumerator();
			enumerator.MoveNext();
			iconData.Image = $"{_confDirectoryPath}{Path.DirectorySeparatorChar}{enumerator.Current.Value}";
			enumerator.MoveNext();
			iconData.Text = enumerator.Current.Value;
			enumerator.MoveNext();
			// Minimum and maximum are decimals parsed with the invariant culture, so a dot is
			// always the decimal separator.
			iconData.MinValue = decimal.Parse(enumerator.Current.Value, CultureInfo.InvariantCulture);
			enumerator.MoveNext();
			iconData.MaxValue = decimal.Parse(enumerator.Current.Value, CultureInfo.InvariantCulture);
			enumerator.MoveNext();
			iconData.Blinkable = enumerator.Current.Value == "1";
			enumerator.MoveNext();
			iconData.Blink = enumerator.Current.Value == "1";
			enumerator.MoveNext();
			iconData.ErrorIndicator = IteratorToBool(enumerator);
			return iconData;
		}

		/// <summary>
		/// Chooses the device definition that fits an already-read info holder, writes its type
		/// name back into that holder and returns all of its holders without any type filter.
		/// </summary>
		public IList<IDeviceDataHolder> LoadAdditionalConfiguration(IDeviceDataHolder infoHolder)
		{
			if (_xmlFile == null)
			{
				// Throws instead of loading, so callers must have constructed the loader
				// successfully first.
				throw new MissingMemberException("Configuration not loaded properly");
			}
			IEnumerable<XElement> devices = LoadDevices();
			IList<IDeviceDataHolder> result = null;
			foreach (XElement item in devices.Elements())
			{
				IEnumerator<XElement> paramValues = item.Elements(Keys.Parameters).Elements(Keys.Parameter).Elements(Keys.ParamValue)
					.GetEnumerator();
				paramValues.MoveNext();
				string typeName = paramValues.Current.Value;
				paramValues.MoveNext();
				PulsarDeviceType pulsarDeviceType = (PulsarDeviceType)Enum.Parse(typeof(PulsarDeviceType), paramValues.Current.Value);
				// The info holder's DevType value is converted to a 16-bit integer and then cast
				// to PulsarDeviceType for the comparison.
				PulsarDeviceType deviceType = (PulsarDeviceType)Convert.ToInt16(infoHolder.DeviceDataWithType(DeviceDataType.DevType).Value);
				if (pulsarDeviceType != deviceType)
				{
					continue;
				}
				// Only PSBEN and EN54 definitions are checked for software version range and
				// mutation; any other type matches on device type alone.
				if (pulsarDeviceType == PulsarDeviceType.PSBEN || pulsarDeviceType == PulsarDeviceType.EN54)
				{
					paramValues.MoveNext();
					_ = paramValues.Current.Value;
					paramValues.MoveNext();
					string minVersionText = paramValues.Current.Value;
					paramValues.MoveNext();
					string maxVersionText = paramValues.Current.Value;
					int appVersion = int.Parse(infoHolder.DeviceDataWithType(DeviceDataType.AppVersion).Value.ToString());
					int minVersion = int.Parse(minVersionText);
					// An empty maximum becomes -1, meaning no upper bound.
					int maxVersion = (maxVersionText == string.Empty) ? (-1) : int.Parse(maxVersionText);
					// Both bounds are inclusive. Example: with min 3 and max 7, app version 5 is
					// accepted and 8 is skipped; with min 3 and no max, any version from 3 upward
					// is accepted.
					if ((maxVersion != -1) ? (minVersion > appVersion || appVersion > maxVersion) : (minVersion > appVersion))
					{
						continue;
					}
					paramValues.MoveNext();
					int mutation = int.Parse(paramValues.Current.Value);
					// The mutation must match exactly, otherwise the search goes on to the next
					// definition.
					short deviceMutation = Convert.ToInt16(infoHolder.DeviceDataWithType(DeviceDataType.Mutation).Value);
					if (mutation != deviceMutation)
					{
						continue;
					}
				}
				// Side effect: the matched definition's first value is stored as the device type
				// name in the caller's info holder.
				infoHolder.DeviceDataWithType(DeviceDataType.DevTypeName).Value = typeName;
				result = LoadHolders(item);
				break;
			}
			// Null when no definition matches.
			return result;
		}

		/// <summary>
		/// Builds one SingleDeviceDef per device type, with event definitions taken from the value
		/// dictionaries of memory-read orders.
		/// </summary>
		public IDevicesDef LoadDeviceDefs()
		{
			DevicesDef devicesDef = new DevicesDef();
			IEnumerable<XElement> devices = LoadDevices();
			Dictionary<PulsarDeviceType, TempDevDef> dictionary = new Dictionary<PulsarDeviceType, TempDevDef>();
			foreach (XElement item in devices.Elements())
			{
				TempDevDef devDef = null;
				IEnumerator<XElement> paramValues = item.Elements(Keys.Parameters).Elements(Keys.Parameter).Elements(Keys.ParamValue)
					.GetEnumerator();
				paramValues.MoveNext();
				_ = paramValues.Current.Value;
				paramValues.MoveNext();
				PulsarDeviceType devType = (PulsarDeviceType)Enum.Parse(typeof(PulsarDeviceType), paramValues.Current.Value);
				// TryGetValue leaves devDef null when this type has not been seen yet.
				dictionary.TryGetValue(devType, out devDef);
				if (devType == PulsarDeviceType.PSBEN || devType == PulsarDeviceType.EN54)
				{
					paramValues.MoveNext();
					_ = paramValues.Current.Value;
					paramValues.MoveNext();
					string minVersionText = paramValues.Current.Value;
					paramValues.MoveNext();
					string maxVersionText = paramValues.Current.Value;
					int minVersion = int.Parse(minVersionText);
					int maxVersion = (maxVersionText == string.Empty) ? (-1) : int.Parse(maxVersionText);
					paramValues.MoveNext();
					int mutation = int.Parse(paramValues.Current.Value);
					if (devDef != null)
					{
						// A later PSBEN or EN54 definition replaces the stored one only when the
						// mutation is the same and its maximum is higher or open. Example: stored
						// max 5 and new max 8 replaces; stored max 8 and new max 5 keeps the
						// stored one; a different mutation always keeps the stored one.
						if (devDef.Mutation == mutation && (devDef.SoftVersionMax < maxVersion || maxVersion == -1))
						{
							devDef.Element = item;
							devDef.SoftVersionMax = maxVersion;
							devDef.SoftVersionMin = minVersion;
							devDef.DevType = devType;
						}
					}
					else
					{
						devDef = new TempDevDef
						{
							Element = item,
							SoftVersionMax = maxVersion,
							SoftVersionMin = minVersion,
							DevType = devType,
							Mutation = mutation
						};
					}
				}
				else
				{
					// For other device types the last definition in the file always wins.
					devDef = new TempDevDef
					{
						Element = item,
						SoftVersionMax = -1,
						SoftVersionMin = -1,
						DevType = devType
					};
				}
				dictionary[devType] = devDef;
			}
			// Each device type kept in the first pass contributes exactly one device definition.
			foreach (TempDevDef devDef in dictionary.Values)
			{
				XElement element = devDef.Element;
				SingleDeviceDef singleDeviceDef = new SingleDeviceDef();
				devicesDef.Devices.Add(singleDeviceDef);
				// Resources.Serie supplies the localized word placed between the two copies of the
				// type name.
				singleDeviceDef.Name = $"{devDef.DevType.ToString()} - {Resources.Serie} {devDef.DevType.ToString()}";
				List<DeviceDataHolderType> holderTypes = new List<DeviceDataHolderType>();
				holderTypes.Add(DeviceDataHolderType.Order);
				holderTypes.Add(DeviceDataHolderType.InfosData);
				foreach (IDeviceDataHolder holder in LoadHolders(element, holderTypes))
				{
					IDeviceDataOrderHolder deviceDataOrderHolder = holder as IDeviceDataOrderHolder;
					// Only order holders of type MemoryRead are scanned for events; every other
					// holder is skipped.
					if (deviceDataOrderHolder == null || deviceDataOrderHolder.TypeOrder != OrderType.MemoryRead)
					{
						continue;
					}
					foreach (IDeviceData data in holder.Data)
					{
						OrderNumericDeviceData orderNumericDeviceData = data as OrderNumericDeviceData;
						// Each entry of a Type element's value dictionary becomes one event, with
						// the int key as the event value and the text as its short description.
						if (orderNumericDeviceData != null && orderNumericDeviceData.ElementType == RecordElementType.Type)
						{
							foreach (KeyValuePair<int, string> eventEntry in orderNumericDeviceData.ValuesDictionary)
							{
								SingleEventDef singleEventDef = new SingleEventDef
								{
									EventShortDesc = eventEntry.Value,
									EventValue = eventEntry.Key
								};
								singleDeviceDef.Events.Add(singleEventDef);
							}
						}
					}
				}
			}
			return devicesDef;
		}

		/// <summary>
		/// True only when the current value is exactly "1"; the caller must already have moved the
		/// iterator onto the value to test.
		/// </summary>
		private bool IteratorToBool(IEnumerator<XElement> iter)
		{
			if (!(iter.Current.Value == "1"))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Per-device-type record used only by LoadDeviceDefs while it chooses which definition to
		/// keep.
		/// </summary>
		private class TempDevDef
		{
			public XElement Element
			{
				get;
				set;
			}

			public PulsarDeviceType DevType
			{
				get;
				set;
			}

			public int SoftVersionMin
			{
				get;
				set;
			}

			public int SoftVersionMax
			{
				get;
				set;
			}

			public int DevVersion
			{
				get;
				set;
			}

			/// <summary>
			/// Stays 0 for device types other than PSBEN and EN54, which are never compared by
			/// mutation.
			/// </summary>
			public int Mutation
			{
				get;
				set;
			}
		}
	}
}

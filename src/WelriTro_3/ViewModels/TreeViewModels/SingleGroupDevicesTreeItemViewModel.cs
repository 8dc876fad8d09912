using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using WelriTro_3.DragDrop;
using WelriTro_3.ItemSelection;
using WelriTro_3.DataModels;
using WelriTro_3.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using ModbusConnector.Interfaces;
using DeviceConfigurator.Interfaces;
using DeviceConfigurator.Enums;
using System.Xml.Linq;

using System.Windows.Input;
using System.IO;
using System.Xml;
using System.Reflection;
using WelriTro_3.Properties;
using WelriTro_3.Events;

namespace WelriTro_3.ViewModels.TreeViewModels
{
	public class SingleGroupDevicesTreeItemViewModel : DevicesTreeItemViewModel, IDropTarget
	{
		public static string ViewName = "Group";
		private static string _fileExtension = ".xml";
		private static string _fileBackupExtension = ".bak";
		private static string _defaultFilename = string.Format("groups{0}", _fileExtension);
		private static string _backupDefaultFilename = string.Format("{0}{1}", _defaultFilename, _fileBackupExtension);

		#region properties section
		public DelegateCommand NewDeviceCommand { get; set; }
		public DelegateCommand OrganizeDevicesCommand { get; set; }
		public DelegateCommand NewDevicesGroupCommand { get; set; }

		private bool _canRemove;
		public override bool CanRemove
		{
			get
			{
				return _canRemove;
			}
			protected set
			{
				SetProperty<bool>(ref _canRemove, value);
			}
		}

		protected IPulsarDevicesGroupDataModel _pulsarDevicesGroup;


		protected override string ItemViewName { get => ViewName; }
		public override IShareableDataModel DataModel { get => _pulsarDevicesGroup; }
		#endregion
		#region construction section
		// for adding devices to the group
		private List<SelectableItem> _deviceTypes = new List<SelectableItem>();
		private bool _doNotStoreFile = false;

		/// <summary>
		/// With a null group this instance becomes an invisible outer root. It creates the real
		/// root group as its only member at index 0 and subscribes to the app-wide events once.
		/// Nested groups pass their own data model and only listen for create requests aimed at
		/// them.
		/// </summary>
		public SingleGroupDevicesTreeItemViewModel(IPulsarDevicesGroupDataModel group, DevicesTreeItemViewModel parent, IRegionManager regionManager, IEventAggregator eventAggregator)
			: base(parent, regionManager, eventAggregator)
		{
			NewDeviceCommand = new DelegateCommand(NewDevice);
			OrganizeDevicesCommand = new DelegateCommand(OrganizeDevices);
			NewDevicesGroupCommand = new DelegateCommand(CreateNewGroup);

			_members = new ObservableCollection<DevicesTreeItemViewModel>();
			_members.CollectionChanged += _members_CollectionChanged;
			Members = new ListCollectionView(_members);

			// we'll store all our data in the root group's structure
			if (group == null)
			{
				// The false argument gives the root group CanRemove false. saveTreeEvent and
				// loadTreeEvent rely on that and on Parent to act only at the outer root.
				group = new PulsarDevicesGroupDataModel(false)
				{
					Name = Properties.Resources.TreeRootGroup,
				};
				_members.Add(new SingleGroupDevicesTreeItemViewModel(group, this, RegionManager, EventAggregator));

				// try to load last files to view
				try
				{
					(_members[0] as SingleGroupDevicesTreeItemViewModel).LoadTreeFromBackup();
				}
				catch (Exception)
				{
					// If neither the backup nor the main file loads, later saves are suppressed so
					// a failed load never overwrites the file on disk. Picking a path through a
					// file dialog clears this flag again.
					_doNotStoreFile = true;
				}

				// react for devices window has been closed event 
				EventAggregator.GetEvent<StoreConfigurationShoottingDown>().Subscribe(shutDownSaveTreeEvent);

				// subscribe to "alarm raised" event
				EventAggregator.GetEvent<AlarmRaisedEvent>().Subscribe(onAlarmRaisedEvent);

				// to verify same connection parameters
				EventAggregator.GetEvent<VerifyDeviceSameConnectionParams>().Subscribe(verifyDeviceSameConnectionParams);

				// to save tree to file
				EventAggregator.GetEvent<StoreConfigurationWithFileSelect>().Subscribe(saveTreeToFile);

				// to restore tree from file
				EventAggregator.GetEvent<ReStoreConfigurationWithFileSelect>().Subscribe(loadTreeFromFile);

				// select root item
				SelectMember(group);
			}
			else
			{
				// listen for create device event to create a device for proper group
				EventAggregator.GetEvent<CreateDeviceEvent>().Subscribe(createDevice);
				// Every group receives every create event. createDevice and createGroup filter by
				// comparing the group data model.
				EventAggregator.GetEvent<CreateGroupEvent>().Subscribe(createGroup);
			}

			// init fields - name, handler for name modfied
			UpdateGroup(group);

			// subscribe to "update group" event, process it onle for proper references to groups
			EventAggregator.GetEvent<UpdateGroupEvent>().Subscribe(UpdateGroup);
			// These handlers run in every tree item. The CanRemove and Parent checks inside them
			// decide which instance actually saves or loads.
			EventAggregator.GetEvent<StoreConfiguration>().Subscribe(saveTreeEvent);
			EventAggregator.GetEvent<LoadConfiguration>().Subscribe(loadTreeEvent);
		}
		#endregion
		#region Event actions and listeners
		/// <summary>
		/// Gathers all devices under this item and reports the name of the first other device
		/// (InternalId differs) whose connection parameters match obj. An empty string means no
		/// conflict was found.
		/// </summary>
		private void verifyDeviceSameConnectionParams(IPulsarDeviceDataModel obj)
		{
			List<SingleDeviceTreeItemViewModel> devs = new List<SingleDeviceTreeItemViewModel>();
			FindDevices(this, devs);
			IEnumerable<SingleDeviceTreeItemViewModel> sameDevConnections = devs.Where(d => d.DataModel.InternalId != obj.InternalId
												&& (d.DataModel as IPulsarDeviceDataModel).HasSameConnectionParameters(obj));
			string name = string.Empty;

			if (sameDevConnections.Count()>0)
			{
				name = sameDevConnections.First().Name;
			}
			EventAggregator.GetEvent<VerifyDeviceSameConnectionParamsReturn>().Publish(name);
		}

		/// <summary>
		/// The published state covers the whole tree, not only obj. One alarmed device anywhere
		/// keeps AlarmState true.
		/// </summary>
		private void onAlarmRaisedEvent(IPulsarDeviceDataModel obj)
		{
			List<SingleDeviceTreeItemViewModel> devs = new List<SingleDeviceTreeItemViewModel>();
			FindDevices(this, devs);
			// have any device an alarm
			bool hasAlarm = devs.Where(d => d.IsAlarm).Count() > 0;

			// prepare message and publish it
			DeviceAlarmDetails details = new DeviceAlarmDetails();
			details.AlarmState = hasAlarm;
			EventAggregator.GetEvent<ShowDeviceAlarm>().Publish(details);
		}

		/// <summary>
		/// Depth-first walk. Groups recurse into their members and any other item is added to the
		/// list as a device.
		/// </summary>
		private void FindDevices(DevicesTreeItemViewModel src, List<SingleDeviceTreeItemViewModel> list)
		{
			// group process all its membersCollection to find all devices
			if (src is SingleGroupDevicesTreeItemViewModel srcGroup)
			{
				srcGroup.MembersCollectionImpl.ToList().ForEach(m => FindDevices(m, list));
			}
			else
			{
				// single device check alarm status 
				SingleDeviceTreeItemViewModel dev = src as SingleDeviceTreeItemViewModel;
				list.Add(dev);
			}
		}

		/// <summary>
		/// Mirrors every view-model change into the group data model so saving and the model keep
		/// the same order. Only the first new or old item is used, so each change is expected to
		/// add or remove a single item.
		/// </summary>
		private void _members_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (_pulsarDevicesGroup != null)
			{
				switch (e.Action)
				{
					case NotifyCollectionChangedAction.Add:
						{
							_pulsarDevicesGroup.Members.Insert(e.NewStartingIndex, (e.NewItems[0] as DevicesTreeItemViewModel).DataModel);
						}
						break;
					case NotifyCollectionChangedAction.Remove:
						{
							_pulsarDevicesGroup.Members.Remove((e.OldItems[0] as DevicesTreeItemViewModel).DataModel);
							RestoreDevIndexes();
						}
						break;
					case NotifyCollectionChangedAction.Reset:
						{
							_pulsarDevicesGroup.Members.Clear();
						}
						break;
					case NotifyCollectionChangedAction.Move:
						{
							_pulsarDevicesGroup.Members.Move(e.OldStartingIndex, e.NewStartingIndex);
						}
						break;
				}
			}
		}
		/// <summary>
		/// Renumbers from 1 only the leading run of devices, since devices are kept before
		/// subgroups. A device after the first group is not renumbered.
		/// </summary>
		private void RestoreDevIndexes()
		{
			IEnumerable<DevicesTreeItemViewModel> devs = _members.TakeWhile(m => m is SingleDeviceTreeItemViewModel);
			int index = 1;
			devs.ToList().ForEach(d => (d as SingleDeviceTreeItemViewModel).Index = index++);
		}
		#endregion
		#region group commands, view etc.
		/// <summary>
		/// The data model is captured only on the first call, and later UpdateGroupEvent calls just
		/// refresh Name and CanRemove from it. The argument passed later is not compared or used.
		/// </summary>
		private void UpdateGroup(IPulsarDevicesGroupDataModel group)
		{
			if (_pulsarDevicesGroup == null)
			{
				_pulsarDevicesGroup = group;
			}

			Name = _pulsarDevicesGroup.Name;
			CanRemove = _pulsarDevicesGroup.CanRemove;
		}

		private void SetupDeviceTypes()
		{
			if (_deviceTypes.Count == 0)
			{
				_deviceTypes.Add(new SelectableItem("Old", typUrządzenia_CheckedEvent)
				{
					IsEnabled = true,
					Tag = CreateDeviceType.OldType
				});
				_deviceTypes.Add(new SelectableItem("EN54C", typUrządzenia_CheckedEvent)
				{
					IsEnabled = true,
					Tag = CreateDeviceType.EN54C
				});
			}

			Items items = new Items("Typ urządzenia", _deviceTypes);
			items.SelectMessage = "Proszę wybrać typ urządzenia";
			items.MultiSelection = false;
			EventAggregator.GetEvent<ItemsListEvent>().Publish(items);
			// Subscribed on each call and removed again in deviceTypeSelected after one selection.
			EventAggregator.GetEvent<ItemsListSelectedEvent>().Subscribe(deviceTypeSelected);
		}

		private void deviceTypeSelected(SelectableItem obj)
		{
			EventAggregator.GetEvent<ItemsListSelectedEvent>().Unsubscribe(deviceTypeSelected);
		}

		/// <summary>
		/// Turns the list into a single choice by clearing every other item when one is checked.
		/// </summary>
		private void typUrządzenia_CheckedEvent(SelectableItem item)
		{
			_deviceTypes.ForEach(d =>
			{
				if (!d.Equals(item))
				{
					d.InternalSelect(false);
				}
			});
		}

		private void NewDevice_temp()
		{
			SetupDeviceTypes();
		}

		private void createDevice(IPulsarDevicesGroupDataModel obj)
		{
			// are we create a new device for this collection of devices?
			if (_pulsarDevicesGroup.Equals(obj))
			{
				NewDevice();
			}
		}
		private void NewDevice()
		{
			CreateAndAddDevice().SelectWithViewParam(0);
		}
		/// <summary>
		/// Devices are always inserted after the last leading device, so they stay above subgroups.
		/// With an element the settings come from the saved XML, and otherwise a new default name
		/// is generated. The index passed to the constructor is _members.Count + 1 even when the
		/// insert position is earlier.
		/// </summary>
		private SingleDeviceTreeItemViewModel CreateAndAddDevice(XElement element=null)
		{
			PulsarDeviceDataModel deviceModel = new PulsarDeviceDataModel(Connector.FactoryInstance().CreateDevice(CreateDeviceType.EN54C));
			if (element != null)
			{
				deviceModel.LoadData(element);
			}
			else
			{
				DevicesTreeItemViewModel root = FindRoot();
				// Takes the highest default-name number in the whole tree and adds one. For
				// example, with devices named with numbers 2 and 7, the new device gets number 8.
				// Names that don't match count as 0.
				int devFreeNumber = FindDevFreeNumber(root.MembersCollectionImpl);
				deviceModel.Name = string.Format("{0} {1}", Properties.Resources.TreeDefaultDevName, ++devFreeNumber);
				// A new device starts with the default connection parameters, which another device
				// may already use.
				EventAggregator.GetEvent<VerifyDeviceSameConnectionParams>().Publish(deviceModel);
			}
			IEnumerable<DevicesTreeItemViewModel> devs = _members.TakeWhile(m => m is SingleDeviceTreeItemViewModel);
			SingleDeviceTreeItemViewModel dev = new SingleDeviceTreeItemViewModel(_members.Count + 1, deviceModel, this, RegionManager, EventAggregator);
			_members.Insert(devs.Count(), dev);
			return dev;
		}
		private int FindDevFreeNumber(ObservableCollection<DevicesTreeItemViewModel> members)
		{
			int maxNumber = 0;
			members.ToList().ForEach(m =>
			{
				if (m is SingleDeviceTreeItemViewModel)
				{
					int number = GetNumber(m.Name, Resources.TreeDefaultDevName);
					if (number > maxNumber)
					{
						maxNumber = number;
					}
				}
				else
				{
					int devFreeNumber = FindDevFreeNumber(m.MembersCollectionImpl);
					if (devFreeNumber > maxNumber)
					{
						maxNumber = devFreeNumber;
					}
				}
			});

			return maxNumber;
		}
		/// <summary>
		/// Like FindDevFreeNumber, but only for group names, recursing through subgroups and
		/// skipping devices.
		/// </summary>
		private int FindGroupNumber(ObservableCollection<DevicesTreeItemViewModel> members)
		{
			int maxNumber = 0;
			members.ToList().ForEach(m =>
			{
				if (m is SingleGroupDevicesTreeItemViewModel)
				{
					int name = GetNumber(m.Name, Resources.TreeDefaultGroupName);
					int subGroup = FindGroupNumber(m.MembersCollectionImpl);
					int max = name > subGroup ? name : subGroup;
					if (max > maxNumber)
					{
						maxNumber = max;
					}
				}
			});

			return maxNumber;
		}

		private int GetNumber(string name, string rootName)
		{
			int number = 0;
			// The pattern is not anchored, and the number is taken from the first digit run in the
			// whole name. A default name that itself contains digits would therefore be parsed
			// from those digits.
			if (Regex.Match(name, string.Format(@"{0}\s\d+", rootName)).Success)
			{
				number = int.Parse(Regex.Match(name, @"\d+").Value);
			}
			return number;
		}

		private void OrganizeDevices()
		{
			MessageBox.Show("Organize devices");
		}
		#endregion
		#region group commands - persistance
		private void UpdatePathInAppSettings(string newPath)
		{
			Settings.Default.FilePath = newPath;
			Settings.Default.Save();
			_doNotStoreFile = false;
		}
		private string GetPathFromSettings()
		{
			return Settings.Default.FilePath;
		}
		/// <summary>
		/// The backup path is always the configured path plus ".bak". With no configured path both
		/// the main and the backup path are empty.
		/// </summary>
		private string GetPath(bool backup = false)
		{
			string path = GetPathFromSettings();
			if (!string.IsNullOrEmpty(path) && backup)
			{
				return path + _fileBackupExtension;
			}
			return path;
		}

		private string ConfFileExtensionFilters()
		{
			string[] filters = { "Plik .xml (*.xml)|*.xml" };
			return string.Join("", filters);
		}

		/// <summary>
		/// The path is stored first because loadTreeEvent reads it from the settings.
		/// </summary>
		private void loadTreeFromFile()
		{
			Microsoft.Win32.OpenFileDialog fileToLoad = new Microsoft.Win32.OpenFileDialog()
			{
				Filter = ConfFileExtensionFilters(),
			};
			if (fileToLoad.ShowDialog() == true)
			{
				// update file path in settings
				UpdatePathInAppSettings(fileToLoad.FileName);

				// load configuration (don't select filename)
				loadTreeEvent();
			}
		}

		private void saveTreeToFile()
		{
			Microsoft.Win32.SaveFileDialog fileToSave = new Microsoft.Win32.SaveFileDialog()
			{
				Filter = ConfFileExtensionFilters()
			};
			if (fileToSave.ShowDialog() == true)
			{
				UpdatePathInAppSettings(fileToSave.FileName);

				// and save file
				SaveTree();
			}
		}

		private void shutDownSaveTreeEvent()
		{
			EventAggregator.GetEvent<StoreConfigurationShoottingDown>().Unsubscribe(shutDownSaveTreeEvent);
			saveTreeEvent();
		}

		/// <summary>
		/// Only the outer root (no parent) writes the file, as it alone holds _doNotStoreFile, so
		/// the whole tree is saved once per event.
		/// </summary>
		private void saveTreeEvent()
		{
			if (!CanRemove && Parent == null)
			{
				SaveTree();
			}
		}

		/// <summary>
		/// Only the outer root (no parent) reloads. Devices are disconnected before the members are
		/// cleared, and the cleared inner root group then refills itself from the files.
		/// </summary>
		private void loadTreeEvent()
		{
			if (!CanRemove && Parent == null)
			{
				SingleGroupDevicesTreeItemViewModel devicesTree = _members[0] as SingleGroupDevicesTreeItemViewModel;
				EventAggregator.GetEvent<DisconnectAllDevicesEvent>().Publish();
				devicesTree._members.Clear();
				devicesTree.LoadTreeFromBackup();
			}
		}

		/// <summary>
		/// When fromBackup is true any parse or build error is rethrown so the caller can fall back
		/// to the main file. For the main file the error is shown to the user and the partly built
		/// tree is kept. Opening a missing file always throws. LoadConfigurationConfirmed is
		/// published only when the method does not throw.
		/// </summary>
		private void LoadTreeAndDeleteBackup(bool fromBackup = false)
		{
			string path = GetPath(fromBackup);
			if (!string.IsNullOrEmpty(path))
			{
				try
				{
					using (XmlReader reader = XmlReader.Create(path))
					{
						try
						{
							// read root element
							XElement root = XElement.Load(reader);

							// delete backup
							string backupFile = GetPath(true);
							// Only a load of the main file deletes the backup, which failed to load.
							// A backup that loads is kept for LoadTreeFromBackup to move over the
							// main file.
							try
							{
								if (!fromBackup)
								{
									File.Delete(backupFile);
								}
							}
							catch (Exception ex)
							{
								Console.WriteLine(string.Format("Cannot delete backup file: {0} {1}", backupFile, ex.Message));
							}

							// create proper objects in UI
							foreach (XElement element in root.Elements())
							{
								LoadTree(element);
							}
						}
						catch (Exception ex)
						{
							if (!fromBackup)
							{
								MessageBox.Show(string.Format("Problem z ładowaniem konfiguracji {0}", ex.Message));
							}
							else
							{
								throw;
							}
							Console.Write(ex.StackTrace);
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine(string.Format("Cannot open configuration file: {0} exception:{1}", path, ex.Message));
					throw;
				}
			}
			EventAggregator.GetEvent<LoadConfigurationConfirmed>().Publish(this);
		}

		/// <summary>
		/// Order: the backup is tried first because SaveTree writes there before moving it over the
		/// main file. A leftover backup therefore means the last save was interrupted. If anything
		/// in the try block throws, the main file is loaded instead.
		/// </summary>
		private void LoadTreeFromBackup()
		{
			Mouse.OverrideCursor = Cursors.Wait;
			try
			{
				// try to load file from its backup
				LoadTreeAndDeleteBackup(fromBackup: true);
				// upon sucess replace file with its backup
				string source = GetPath(true);
				string target = GetPath(false);
				MoveBackupOver(source, target);
			}
			catch (Exception)
			{
				LoadTreeAndDeleteBackup(false);
			}
			finally
			{
				Mouse.OverrideCursor = null;
			}
		}
		/// <summary>
		/// used ONLY to load tree from config file
		/// </summary>
		/// <param name="element"></param>
		private void LoadTree(XElement element)
		{
			// Device elements are recognised by the data model type name written in SaveElement.
			// Any other type is treated as a group, and a group element must contain Name, ID and
			// Members.
			Type type = typeof(PulsarDeviceDataModel);
			string typeName = element.Element("Type").Value;
			if (type.Name == typeName)
			{
				CreateAndAddDevice(element);
			}
			else
			{
				CreateGroup(element.Element("Name").Value, element);
			}
		}
		/// <summary>
		/// The XML is written to the backup path first and moved over the main file only after the
		/// writer closes. A crash during writing leaves the previous main file intact. Errors while
		/// writing are not caught here, so StoreConfigurationConfirmed is published only when the
		/// write did not throw.
		/// </summary>
		private void SaveTree()
		{
			if (!_doNotStoreFile)
			{
				// save to .bak file to be sure that everyting is OK, 
				// (app and computer stability is not extremly important because 
				// config save process could take longer time then close operation)
				string path = GetPath(true);
				if (!string.IsNullOrEmpty(path))
				{
					using (XmlTextWriter file = new XmlTextWriter(path, System.Text.Encoding.UTF8))
					{
						file.Formatting = Formatting.Indented;
						file.WriteStartDocument();
						file.WriteStartElement("Root");
						SaveElement(this, file);
						file.WriteEndElement();
						file.WriteEndDocument();
					}

					// no errors, replace original file with its backup
					string target = GetPath(false);
					try
					{
						MoveBackupOver(path, target);
					}
					catch (Exception ex)
					{
						Console.WriteLine(string.Format("{0}: {1}", "SaveTree", ex.Message));
					}
				}
			}

			EventAggregator.GetEvent<StoreConfigurationConfirmed>().Publish();
		}

		/// <summary>
		/// The backup takes the main file's place; with no main file yet it is moved there.
		/// </summary>
		private static void MoveBackupOver(string backup, string target)
		{
			if (File.Exists(target))
			{
				File.Replace(backup, target, null);
			}
			else
			{
				File.Move(backup, target);
			}
		}

		/// <summary>
		/// Each Member holds Type, ID and Name. Devices then add their own data, while groups nest
		/// a Members list recursively. LoadTree and CreateGroup read back exactly these element
		/// names.
		/// </summary>
		private void SaveElement(DevicesTreeItemViewModel elem, XmlWriter writer)
		{
			writer.WriteStartElement("Member");
			writer.WriteElementString("Type", elem.DataModel.GetType().Name);
			writer.WriteElementString("ID", elem.DataModel.InternalId.ToString());
			writer.WriteElementString("Name", elem.DataModel.Name);
			if (elem.DataModel is PulsarDeviceDataModel dev)
			{
				dev.SaveData(writer);
			}
			else
			{
				writer.WriteStartElement("Members");
				foreach (DevicesTreeItemViewModel member in elem.Members)
				{
					SaveElement(member, writer);
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}
		#endregion
		#region group management
		private void createGroup(IPulsarDevicesGroupDataModel obj)
		{
			// are we create a new device for this collection of devices?
			if (_pulsarDevicesGroup.Equals(obj))
			{
				CreateNewGroup();
			}
		}
		private void CreateNewGroup()
		{
			CreateGroup(string.Empty);
		}
		private IPulsarDevicesGroupDataModel CreateGroup(string groupName, XElement element = null)
		{
			if (string.IsNullOrEmpty(groupName))
			{
				DevicesTreeItemViewModel root = FindRoot();
				int groupFreeNumber = FindGroupNumber(root.MembersCollectionImpl);
				groupName = string.Format("{0} {1}", Properties.Resources.TreeDefaultGroupName, ++groupFreeNumber);
			}

			IPulsarDevicesGroupDataModel groupModel = null;
			SingleGroupDevicesTreeItemViewModel grp = null;
			// A saved group with an empty Guid ID is the root group itself. Its children are
			// loaded into this instance instead of creating a new nested group, so the root is not
			// duplicated on each load.
			if ((null != element && element.Element("ID").Value != Guid.Empty.ToString()) || null == element)
			{
				if (null == element)
				{
					groupModel = new PulsarDevicesGroupDataModel(true) { Name = groupName };
				}
				else
				{
					groupModel = new PulsarDevicesGroupDataModel(element.Element("ID").Value, true) { Name = groupName };
				}

				grp = new SingleGroupDevicesTreeItemViewModel(groupModel, this, RegionManager, EventAggregator);
				_members.Add(grp);
			}
			else
			{
				groupModel = _pulsarDevicesGroup;
				grp = this;
			}
			if (element != null)
			{
				foreach (XElement child in element.Element("Members").Elements())
				{
					grp.LoadTree(child);
				}
			}
			else
			{
				// select this newly created group
				SelectMember(groupModel);
			}

			return groupModel;
		}
		#endregion
		#region drag and drop
		/// <summary>
		/// Walks up target's parent chain and returns true if source appears anywhere above it.
		/// </summary>
		private bool IsSourceParentOfTarget(DevicesTreeItemViewModel source, DevicesTreeItemViewModel target)
		{
			if (source == target.Parent)
			{
				return true;
			}

			DevicesTreeItemViewModel parent = target.Parent;
			while (parent != null)
			{
				return IsSourceParentOfTarget(source, parent);
			}

			return false;
		}
		/// <summary>
		/// Decides the drag feedback only. Drops on nothing, on itself, on its own child, or moves
		/// of a group into its own subtree are refused.
		/// </summary>
		public void DragOver(DropInfo dropInfo)
		{
			DevicesTreeItemViewModel source = dropInfo.Data as DevicesTreeItemViewModel;
			DevicesTreeItemViewModel target = dropInfo.TargetItem as DevicesTreeItemViewModel;

			if (dropInfo.TargetItem == null)
			{
				dropInfo.DropTargetAdorner = null;
				dropInfo.Effects = DragDropEffects.None;
				return;
			}
			else if (target.Parent == source)
			{
				dropInfo.DropTargetAdorner = null;
				dropInfo.Effects = DragDropEffects.None;
				return;
			}
			// group moves to different branch - no matter if it's empty group -- restriction
			else if ((source is SingleGroupDevicesTreeItemViewModel) && IsSourceParentOfTarget(source, target))
			{
				// reset mouse position
				dropInfo.DropTargetAdorner = null;
				dropInfo.Effects = DragDropEffects.None;
				return;
			}
			else if (dropInfo.TargetItem == dropInfo.Data)
			{
				dropInfo.DropTargetAdorner = null;
				dropInfo.Effects = DragDropEffects.None;
				return;
			}

			// we are in the same group, check for annoying changes (source index moved to target index)
			// change indexes annoyance
			// this property changes are done for devices only
			if (source != null && target != null && source.Parent == target.Parent && !(target is SingleGroupDevicesTreeItemViewModel))
			{
				// For reordering inside the same group, insert positions right next to the
				// source's current position would leave the order unchanged. Those positions are
				// refused, except InsertIndex 0.
				int source_index = source.Parent.MembersCollectionImpl.IndexOf(source);
				int target_index = source.Parent.MembersCollectionImpl.IndexOf(target);

				/// when source_index is larger then target, source mustn't have difference by 1
				/// OR exact target index is 0 (special case for 0 insert index)
				if (source_index > dropInfo.InsertIndex)
				{
					if (source_index == dropInfo.InsertIndex && dropInfo.InsertIndex != 0)
					{
						dropInfo.DropTargetAdorner = null;
						dropInfo.Effects = DragDropEffects.None;
						return;
					}
					else
					{
						dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
						dropInfo.Effects = DragDropEffects.Move;
						return;
					}
				}

				/// when source_index is lesser then target, source mustn't have any difference (prevents annoyance)
				/// OR exact target index is 0 (special case for 0 insert index)
				if (Math.Abs(source_index - dropInfo.InsertIndex) <= 1 && dropInfo.InsertIndex != 0)
				{
					// don't allow to add anywhere, because annoying move will happen
					dropInfo.DropTargetAdorner = null;
					dropInfo.Effects = DragDropEffects.None;
					return;
				}

				dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
				dropInfo.Effects = DragDropEffects.Move;
				return;
			}

			// enable drop into group
			if (dropInfo.TargetItem is SingleGroupDevicesTreeItemViewModel)
			{
				dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
				dropInfo.Effects = DragDropEffects.Move;
				return;
			}

			// enable drop between devices - over device item
			if (dropInfo.TargetItem is SingleDeviceBaseTreeItemViewModel)
			{
				dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
				dropInfo.Effects = DragDropEffects.Move;
				return;
			}
		}

		/// <summary>
		/// Three cases: reorder within one group, move to a device's group at InsertIndex, or drop
		/// onto a group, which places the item at index 0.
		/// </summary>
		public void Drop(DropInfo dropInfo)
		{
			SingleDeviceBaseTreeItemViewModel item = dropInfo.TargetItem as SingleDeviceBaseTreeItemViewModel;
			DevicesTreeItemViewModel source = dropInfo.Data as DevicesTreeItemViewModel;
			if (item != null)
			{
				if (item.Parent == source.Parent)
				{
					// whitin the same group move to proper place
					int index_source = item.Parent.MembersCollectionImpl.IndexOf(source);
					int index_item = item.Parent.MembersCollectionImpl.IndexOf(item);
					int index_target = dropInfo.InsertIndex;
					// When moving down, removing the source first shifts later items up by one.
					// For example, source 1 with InsertIndex 4 becomes a move to 3.
					if (index_source < index_item && index_item <= dropInfo.InsertIndex)
					{
						index_target--;
					}
					item.Parent.MembersCollectionImpl.Move(index_source, index_target);

					// indexes have to be recalculated
					RecalculateDeviceIndexes(item.Parent.MembersCollectionImpl);
				}
				else
				{
					// move to another group
					// first remove from source group

					// izolate source event, because loosing selection could brake application because
					// item and its view could be destroyed
					source.IsSelected = false;
					source.Parent.MembersCollectionImpl.Remove(source);
					RecalculateDeviceIndexes(source.Parent.MembersCollectionImpl);

					// and now add to target group
					item.Parent.MembersCollectionImpl.Insert(dropInfo.InsertIndex, source);
					RecalculateDeviceIndexes(item.Parent.MembersCollectionImpl);
					source.Parent = item.Parent;
					source.IsSelected = true;
				}
			}
			else
			{
				SingleGroupDevicesTreeItemViewModel grp = dropInfo.TargetItem as SingleGroupDevicesTreeItemViewModel;
				if (grp != null)
				{
					// same as above, first remove
					source.IsSelected = false;
					if (source.Parent == grp)
					{
						int index_source = grp.MembersCollectionImpl.IndexOf(source);
						grp.MembersCollectionImpl.Move(index_source, 0);
					}
					else
					{
						source.Parent.MembersCollectionImpl.Remove(source);
						grp.MembersCollectionImpl.Insert(0, source);
						source.Parent = grp;
					}
					source.IsSelected = true;
				}
			}
		}

		/// <summary>
		/// Numbers only devices, in collection order from 1, skipping groups without using up a
		/// number. For example, device, group, device gets indexes 1 and 2.
		/// </summary>
		private void RecalculateDeviceIndexes(ObservableCollection<DevicesTreeItemViewModel> members)
		{
			int counter = 1;
			members.ToList().ForEach(d =>
			{
				SingleDeviceBaseTreeItemViewModel dev = d as SingleDeviceBaseTreeItemViewModel;
				if (dev != null)
				{
					dev.Index = counter++;
				}
			});
		}

		#endregion
	}
}

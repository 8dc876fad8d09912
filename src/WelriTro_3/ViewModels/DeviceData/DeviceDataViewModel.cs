using System;
using System.Collections.Generic;
using System.Linq;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Impl.Data.BaseData;
using DeviceConfigurator.Interfaces;
using Prism.Mvvm;
using WelriTro_3.Interfaces;
using BaseDeviceData = DeviceConfigurator.Impl.Data.BaseData.DeviceData;

namespace WelriTro_3.ViewModels.DeviceData
{
    /// <summary>
    /// One value of a device holder on the configuration tab: its name, its value as the data's
    /// own text (a switch as its bool), the labels of an enumeration or dictionary, and whether it
    /// may be edited: the values of written holders may, info excepted. A new value goes to the
    /// data, whose holder raises DataChanged, so a connected device writes it and reads it back.
    /// A value the data's own checks refuse is dropped, and the row shows the value the data keeps.
    /// </summary>
    public class DeviceDataViewModel : BindableBase, IDeviceDataViewModel
    {
        private readonly IDeviceData _data;

        public DeviceDataViewModel(IDeviceDataHolder holder, IDeviceData data)
        {
            _data = data;
            HolderName = holder.Name;
            IsEditable = holder.IsInput && data.InputType != DeviceDataInputType.info;

            BaseDeviceData baseData = data as BaseDeviceData;
            if (baseData != null)
            {
                Items = baseData.EnumValues?.Items.Select(i => Convert.ToString(i.Value)).ToList();
                baseData.VisibilityChanged += (sender, visible) => RaisePropertyChanged(nameof(IsVisible));
            }

            // Comes from the device's reading thread as the device is polled, and after a write.
            _data.ValueChanged += (sender, value) => RaisePropertyChanged(nameof(Value));
        }

        public string HolderName { get; private set; }

        public string Name
        {
            get { return _data.Name; }
        }

        public DeviceDataInputType InputType
        {
            get { return _data.InputType; }
        }

        /// <summary>
        /// The labels to choose from for an enumeration or a dictionary; null for other values.
        /// </summary>
        public IList<string> Items { get; private set; }

        public bool IsEditable { get; private set; }

        public bool IsVisible
        {
            get { return _data.IsVisible; }
        }

        /// <summary>
        /// A number is given to the data as a number when the text reads as one, and only within
        /// the data's range; any other text goes to the data as it is, which an enumeration or a
        /// dictionary takes as a name or a label.
        /// </summary>
        public object Value
        {
            get { return InputType == DeviceDataInputType.checkT ? _data.Value : _data.StringValue(); }
            set
            {
                try
                {
                    double number;
                    if ((InputType == DeviceDataInputType.numeric || InputType == DeviceDataInputType.nspin)
                        && double.TryParse(value as string, out number))
                    {
                        DeviceDataRange range = (_data as BaseDeviceData)?.Range as DeviceDataRange;
                        if (range == null || range.IsValid((decimal)number))
                        {
                            _data.Value = number;
                        }
                    }
                    else
                    {
                        _data.Value = value;
                    }
                }
                catch (Exception e) when (e is InvalidCastException || e is ArgumentException)
                {
                    Console.WriteLine(e.Message);
                }

                RaisePropertyChanged();
            }
        }
    }
}

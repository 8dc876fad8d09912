using System;
using System.Globalization;
using System.Linq;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces;
using Prism.Mvvm;

namespace WelriTro_3.ViewModels.DeviceData
{
    /// <summary>
    /// Handler of an event of a graphic area; the area passes itself.
    /// </summary>
    public delegate void GraphicDataEvent(GraphicDataViewModel sender);

    /// <summary>
    /// One area drawn over the device picture on the preview tab, at the place and size its
    /// graphic data gives. It shows the device data it is connected to: as the icon whose value
    /// range holds the value, else as text. An area without connected data shows its first icon
    /// or its own text.
    /// </summary>
    public class GraphicDataViewModel : BindableBase
    {
        /// <summary>
        /// What the preview tab knows of an area when it makes its view model.
        /// </summary>
        public class Creator
        {
            public IGraphicDeviceData Data { get; set; }

            /// <summary>
            /// The device data the area shows; null for an area without holder or whose data was
            /// not found.
            /// </summary>
            public IDeviceData ConnectedData { get; set; }

            /// <summary>
            /// True when the area's holder or data was not found on the device.
            /// </summary>
            public bool DataProblem { get; set; }

            public bool Enabled { get; set; }

            /// <summary>
            /// True for an area that can be pressed: an input or an order.
            /// </summary>
            public bool IsHitTestVisible { get; set; }
        }

        private readonly IGraphicDeviceData _data;
        private bool _enabled;
        private IIconData _icon;
        private string _text;

        /// <summary>
        /// Raised when the area is pressed (GraphicDataButtonViewModel).
        /// </summary>
        public event GraphicDataEvent ButtonPressedEvent;

        /// <summary>
        /// Raised when the area starts showing an error indicator icon, so that the preview can
        /// bring it above the other areas of its group.
        /// </summary>
        public event GraphicDataEvent ErrorIndicatorEvent;

        public GraphicDataViewModel(Creator creator)
        {
            _data = creator.Data;
            ConnectedData = creator.ConnectedData;
            DataProblem = creator.DataProblem;
            IsHitTestVisible = creator.IsHitTestVisible;
            _enabled = creator.Enabled;
            UpdateValue();
        }

        public IDeviceData ConnectedData { get; private set; }

        public bool DataProblem { get; private set; }

        public bool IsHitTestVisible { get; private set; }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (SetProperty(ref _enabled, value))
                {
                    OnEnabledChanged();
                }
            }
        }

        public double X
        {
            get { return _data.X; }
        }

        public double Y
        {
            get { return _data.Y; }
        }

        public double Width
        {
            get { return _data.ImageData.Width; }
        }

        public double Height
        {
            get { return _data.ImageData.Height; }
        }

        public string FontFamily
        {
            get { return _data.FontFamily; }
        }

        public double FontSize
        {
            get { return _data.FontSize; }
        }

        public bool DrawFrame
        {
            get { return _data.ImageData.DrawFrame; }
        }

        public string GroupName
        {
            get { return _data.GroupName; }
        }

        public bool AlwaysOnTopInGroup
        {
            get { return _data.AlwaysOnTopInGroup; }
        }

        /// <summary>
        /// Path of the icon shown, or null when the area shows text.
        /// </summary>
        public string Image
        {
            get { return _icon == null ? null : _icon.Image; }
        }

        public bool Blink
        {
            get { return _icon != null && _icon.Blinkable && _icon.Blink; }
        }

        /// <summary>
        /// The shown icon's text, else the connected data's value, else the area's own text.
        /// </summary>
        public string Text
        {
            get { return _text; }
            private set { SetProperty(ref _text, value); }
        }

        /// <summary>
        /// Matches OrderElementEnabled: an area connected to an order element follows whether the
        /// element is enabled.
        /// </summary>
        public void Device_OrderElementEnabledEvent(RecordElementType dataType, bool enabled)
        {
            IOrderDeviceData orderData = ConnectedData as IOrderDeviceData;
            if (orderData != null && orderData.ElementType == dataType)
            {
                Enabled = enabled;
            }
        }

        /// <summary>
        /// Matches DataElementEnabled: an area connected to data of that type follows whether it
        /// is enabled.
        /// </summary>
        public void Device_DataElementEnabledEvent(DeviceDataType dataType, bool enabled)
        {
            if (ConnectedData != null && ConnectedData.DataType == dataType)
            {
                Enabled = enabled;
            }
        }

        /// <summary>
        /// Called once all areas are on the preview: from now on the area follows its value, and
        /// an error indicator already shown is reported.
        /// </summary>
        public void OnAfterConnectedToView()
        {
            if (ConnectedData != null)
            {
                ConnectedData.ValueChanged += ConnectedData_ValueChanged;
            }

            if (_icon != null && _icon.ErrorIndicator)
            {
                ErrorIndicatorEvent?.Invoke(this);
            }
        }

        protected virtual void OnEnabledChanged()
        {
        }

        protected void RaiseButtonPressed()
        {
            ButtonPressedEvent?.Invoke(this);
        }

        /// <summary>
        /// Comes from the device's reading thread.
        /// </summary>
        private void ConnectedData_ValueChanged(IDeviceData sender, string value)
        {
            IIconData previous = _icon;
            UpdateValue();

            if (_icon != previous && _icon != null && _icon.ErrorIndicator)
            {
                ErrorIndicatorEvent?.Invoke(this);
            }
        }

        private void UpdateValue()
        {
            IImageData imageData = _data.ImageData;
            IIconData icon = null;

            if (imageData.IsUsed)
            {
                if (ConnectedData == null)
                {
                    icon = imageData.Icons.FirstOrDefault();
                }
                else
                {
                    decimal value;
                    if (TryGetNumber(ConnectedData.Value, out value))
                    {
                        icon = imageData.Icons.Where(i => i.MinValue <= value && value <= i.MaxValue).FirstOrDefault();
                    }
                }
            }

            if (icon != _icon)
            {
                _icon = icon;
                RaisePropertyChanged(nameof(Image));
                RaisePropertyChanged(nameof(Blink));
            }

            if (_icon != null)
            {
                Text = _icon.Text;
            }
            else if (ConnectedData != null)
            {
                Text = ConnectedData.StringValueProp;
            }
            else
            {
                Text = imageData.Text;
            }
        }

        /// <summary>
        /// Numbers, and booleans as 1 or 0, have a number; other values have none.
        /// </summary>
        private static bool TryGetNumber(object value, out decimal number)
        {
            number = 0;
            if (value == null)
            {
                return false;
            }

            try
            {
                number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return false;
            }
        }
    }
}

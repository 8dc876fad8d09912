/*
 * Device value placed on a graphic view: besides the base settings it stores position, font, group
 * name and placement, ids of its data and holder, and image data with icons. Its Value is a plain
 * property, so it bypasses the base Data field and the SetValue change events. Its text is read
 * from another IDeviceData stored in Value, and copies are built through the nested
 * GraphicDataCreator.
 */
using System;
using DeviceConfigurator.Impl.Data.BaseData.Graphic;
using DeviceConfigurator.Interfaces;
using static DeviceConfigurator.Interfaces.DataCreator;

namespace DeviceConfigurator.Impl.Data.BaseData
{
    internal class GraphicDeviceData : DeviceData, IGraphicDeviceData
    {
        public GraphicDeviceData(GraphicDataCreator createData) : base(createData)
        {
            DataId = createData.DataId;
            HolderId = createData.HolderId;
            X = createData.X;
            Y = createData.Y;
            FontFamily = createData.FontFamily;
            FontSize = createData.FontSize;
            ImageDataImpl = createData.ImageData;
            AlwaysOnTopInGroup = createData.AlwaysOnTopInGroup;
            GroupName = createData.GroupName;
        }

        public Guid DataId { get; set ; }
        public Guid HolderId { get; set; }
        /// <summary>
        /// Overridden as a plain auto-property, so writes do not go through SetValue: no
        /// ValueChanged, no IsChanged, and the base Data field stays unset.
        /// </summary>
        public override object Value { get; set ; }
        public double X { get; set; }
        public double Y { get ; set; }
        public string FontFamily { get ; set; }
        public double FontSize { get ; set ; }
        public bool AlwaysOnTopInGroup { get; set; }
        public string GroupName { get; set; }
        public ImageData ImageDataImpl { get; set; }
        public IImageData ImageData => ImageDataImpl;

        /// <summary>
        /// Graphic items are never hidden by a dependency value.
        /// </summary>
        public override bool IsVisibleForValue(string dependantValue)
        {
            return true;
        }

        public override void ResetValue()
        {
        }

        public override string StringValue()
        {
            // Value is expected to be another IDeviceData whose text is shown; a non-null value of
            // any other type throws InvalidCastException.
            return Value == null ? String.Empty : ((IDeviceData)Value).StringValue();
        }

        public IIconData CurrentIcon()
        {
            IIconData ret = null;
            // Returns the first icon only when the image data is marked used and has at least one
            // icon; otherwise null.
            if (ImageData.IsUsed && ImageDataImpl.Icons.Count > 0)
            {
                ret = ImageDataImpl.Icons[0];
            }

            return ret;
        }

        /// <summary>
        /// Layout and ids are copied directly and ImageData is cloned; ImageDataImpl must be
        /// non-null or the Clone call throws NullReferenceException.
        /// </summary>
        protected override DeviceData CreateCopy(CreateData data)
        {
            return new GraphicDeviceData(new GraphicDataCreator(data)
            {
                AlwaysOnTopInGroup = AlwaysOnTopInGroup,
                GroupName = GroupName,
                X = X,
                Y=Y,
                HolderId = HolderId,
                DataId = DataId,
                FontFamily = FontFamily,
                FontSize = FontSize,
                ImageData = (ImageData) ImageDataImpl.Clone()
                });
        }

        /// <summary>
        /// Creation settings for graphic items; the copy constructor passes the shared settings to
        /// the base creator so only the graphic fields need setting afterwards.
        /// </summary>
        public class GraphicDataCreator : CreateData
        {
            public Guid DataId { get; set; }
            public Guid HolderId { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public string FontFamily { get; set; }
            public double FontSize { get; set; }
            public ImageData ImageData { get; set; }
            public bool AlwaysOnTopInGroup {get;set;}
            public string GroupName { get; set; }
            public GraphicDataCreator()
            {
                
            }

            public GraphicDataCreator(CreateData data) : base(data)
            {
            }
        }
    }
}

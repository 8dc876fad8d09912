using System;
using System.Collections.Generic;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Impl.Data;
using DeviceConfigurator.Impl.Data.BaseData;
using DeviceConfigurator.Impl.Data.BaseData.Graphic;

namespace DeviceConfigurator.Interfaces
{
    /// <summary>
    /// Data creator
    /// </summary>
    public class DataCreator
    {
        /// <summary>
        /// Describes one device data item before it is built; the factory reads DataType to choose
        /// the concrete class.
        /// </summary>
        public class CreateData
        {
            #region Ctor


            /// <summary>
            /// Indices and ErrorCode start at -1, and the item starts visible, auto-updating and
            /// open-ended (EndIndex.Infinity).
            /// </summary>
            public CreateData()
            {
                IsInput = false;
                Name = string.Empty;
                EndIndex = EndIndex.Infinity;
                IsAutoUpdate = true;
                IsVisible = true;
                IndexInGroupview = -1;
                IndexInSynopticTableView = -1;
                ErrorCode = -1;
            }

            /// <summary>
            /// Copies every property except DefaultValue. InternalId is copied too, so the copy
            /// keeps the same import/export identity.
            /// </summary>
            public CreateData(CreateData data)
            {
                IsInput = data.IsInput;
                DeviceDataType = data.DeviceDataType;
                Name = data.Name;
                EndIndex = data.EndIndex;
                IsAutoUpdate = data.IsAutoUpdate;
                IsVisible = data.IsVisible;
                DataType = data.DataType;
                InternalId = data.InternalId;
                IndexInGroupview = data.IndexInGroupview;
                IndexInSynopticTableView = data.IndexInSynopticTableView;
                InvertDataInLongRegisters = data.InvertDataInLongRegisters;
                SwapBytes = data.SwapBytes;
                ErrorCode = data.ErrorCode;
            }


            #endregion

            /// <summary>
            /// Is input Data?
            /// </summary>
            public bool IsInput { get; set; }

            /// <summary>
            /// Devicedata type
            /// </summary>
            public DeviceDataType DeviceDataType { get; set; }

            /// <summary>
            /// Name of Data
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// End index
            /// </summary>
            public EndIndex EndIndex { get; set; }

            /// <summary>
            /// Is data updated automatically
            /// </summary>
            public bool IsAutoUpdate { get; set; }

            /// <summary>
            /// Visibility of device
            /// </summary>
            public bool IsVisible { get; set; }

            /// <summary>
            /// Datatype kind of data
            /// </summary>
            public DataType DataType { get; set; }

            /// <summary>
            /// Index in Groupview
            /// </summary>
            public int IndexInGroupview { get; set; }

            /// <summary>
            /// Index in Synoptic table
            /// </summary>
            public int IndexInSynopticTableView { get; set; }

            /// <summary>
            /// Invert Data in Long 32 bit registers
            /// </summary>
            public bool InvertDataInLongRegisters { get; set; }

            /// <summary>
            /// Swap Bytes
            /// </summary>
            public bool SwapBytes { get; set; }

            /// <summary>
            /// Default value
            /// </summary>
            public Object DefaultValue { get; set; }

            /// <summary>
            ///Internal ID for import/export Data from/to Excel 
            /// </summary>
            public Guid InternalId { get; set; }

            /// <summary>
            /// Error code
            /// </summary>
            public int ErrorCode { get; set; }
        }

        /// <summary>
        /// Data with dictionaey cretion data
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public class CreateDictionaryData<T> : CreateData
        {

            #region Ctor

            /// <summary>
            /// DictionaryT stays null until it is assigned.
            /// </summary>
            public CreateDictionaryData()
            {

            }

            /// <summary>
            /// Copies only the layout and type properties. The base constructor runs first, so
            /// InternalId stays Guid.Empty, ErrorCode stays -1, and InvertDataInLongRegisters and
            /// SwapBytes stay false. DefaultValue is not carried over.
            /// </summary>
            public CreateDictionaryData(CreateData createData)
            {
                IsInput = createData.IsInput;
                DeviceDataType = createData.DeviceDataType;
                Name = createData.Name;
                EndIndex = createData.EndIndex;
                IsAutoUpdate = createData.IsAutoUpdate;
                IsVisible = createData.IsVisible;
                DataType = createData.DataType;
                IndexInGroupview = createData.IndexInGroupview;
                IndexInSynopticTableView = createData.IndexInSynopticTableView;
            }

            #endregion



            /// <summary>
            /// Dictionary with int key and values of enum type 
            /// </summary>
            public Dictionary<string, T> DictionaryT { get; set; }
        }

        private static DataCreator _instance;
        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        public static DataCreator Instance
        {
            get { return _instance ?? (_instance = new DataCreator()); }
        }

        private DataCreator()
        {

        }

        /// <summary>
        /// Create device data
        /// </summary>
        /// <param name="createData"> DeviceDataValidator creator</param>
        /// <returns>instance of DeviceData</returns>
        public IDeviceData CreateDeviceData(CreateData createData)
        {
            // T is IDeviceData here, so a Dictionary item built through this overload is a
            // DictionaryDeviceData<IDeviceData>.
            return CreateDeviceData<IDeviceData>(createData);
        }


        /// <summary>
        /// Enum items need their own method because EnumDeviceData&lt;T&gt; requires T to be a
        /// struct and IConvertible. The unconstrained T of CreateDeviceData&lt;T&gt; cannot satisfy
        /// that constraint.
        /// </summary>
        public IDeviceData CreateEnumDeviceData<T>(CreateData createData) where T : struct, IConvertible 
        {
            return new EnumDeviceData<T>(createData);
        }


        /// <summary>
        /// Create device data Generic
        /// </summary>
        /// <param name="createData"> DeviceDataValidator creator</param>
        /// <returns>instance of DeviceData</returns>
        public IDeviceData CreateDeviceData<T>(CreateData createData)
        {
            DeviceData deviceData = null;
            // T only affects the Dictionary case; every other type ignores it.
            switch (createData.DataType)
            {
                case DataType.StringDataType:
                    {
                        deviceData = new StringDeviceData(createData);
                        break;
                    }
                case DataType.NumericDataType:
                    {
                        deviceData = new NumericDeviceData(createData);
                        break;
                    }
                case DataType.BoolDataType:
                    {
                        deviceData = new BooleanSwitchDeviceData(createData);
                        break;
                    }
                case DataType.EnumDataType:
                    {
                        // Enum items must go through CreateEnumDeviceData, so this path always
                        // throws.
                        throw new NotImplementedException("Data creator: Use CreateEnumDeviceData !!");  
                    }
                case DataType.Dictionary:
                    {
                        deviceData = new DictionaryDeviceData<T>(createData); 
                        break;
                    }
                default:
                    {
                        // Any DataType not listed above throws instead of returning null.
                        throw new NotImplementedException(string.Format("Data creator: No such type {0}",createData.DataType));
                    }
            }
            return deviceData;
        }


        /// <summary>
        /// Create a default formatter
        /// </summary>
        /// <returns></returns>
        public IDeviceDataFormatter CreateFormatter()
        {
            return new DeviceDataFormatter();
        }

        /// <summary>
        /// Create a defice data range
        /// </summary>
        /// <param name="max"> maximum value</param>
        /// <param name="min"> minimum value</param>
        /// <param name="step"> step value</param>
        /// <returns></returns>
        public IDeviceDataRange CreateDeviceDataRange(int max,int min,int step)
        {
            // Arguments are passed in max, min, step order, the same order this method takes them.
            return new DeviceDataRange(max, min, step);
        }
        
        /// <summary>
        /// Convert T to enum eT and return it
        /// </summary>
        /// <typeparam name="eT"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        private static eT CreateEnumTValue<eT, T>(T obj) where eT : struct, IConvertible
        {
            return (eT)Convert.ChangeType(obj, typeof(eT));
        }




        #region Graphics

        /// <summary>
        /// Create an icon data
        /// </summary>
        /// <returns></returns>
        public IIconData CreateIconData()
        {
            // Each call gives the icon a fresh Guid as its InternalId.
            return new IconData() {InternalId = Guid.NewGuid()};

        }

        #endregion

    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Interfaces;

namespace WelriTro_3.DataModels
{
    /// <summary>
    /// One row of the history grid: wraps one order record. Its DataElements follow the record's
    /// data elements one to one, so column i binds DataElements[i].Value, which is the element's
    /// text (a date, an event name) rather than its raw number.
    /// </summary>
    public class RecordElement
    {
        public RecordElement(IOrderRecord record)
        {
            Record = record;
            DataElements = record.DataElements.Select(d => new ElementValue(d)).ToList();
        }

        public IOrderRecord Record { get; private set; }

        public IList<ElementValue> DataElements { get; private set; }

        public DateTime GetDateTime(bool withCorrection)
        {
            return Record.GetDateTime(withCorrection);
        }

        /// <summary>
        /// One cell of the row.
        /// </summary>
        public class ElementValue
        {
            private readonly IDeviceData _data;

            public ElementValue(IDeviceData data)
            {
                _data = data;
            }

            public string Name
            {
                get { return _data.Name; }
            }

            public bool IsVisible
            {
                get { return _data.IsVisible; }
            }

            public string Value
            {
                get { return _data.StringValueProp; }
            }
        }
    }
}

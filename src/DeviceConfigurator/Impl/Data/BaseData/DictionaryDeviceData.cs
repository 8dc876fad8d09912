/*
 * Device value chosen from a keyed list: Value holds a key string and the dictionary maps each key
 * to a label of type T. The item is its own EnumValues, so lists of keys, labels and items come
 * from the same dictionary. A value can be set by key, by label, or from a parsed number turned
 * into key text. Adding, clearing or removing entries raises DictChanged after the lock is
 * released. Copies made through CreateCopy share the same dictionary instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceConfigurator.Impl.Data.Containers;
using DeviceConfigurator.Interfaces;
using static DeviceConfigurator.Interfaces.DataCreator;
using ModbusConnector.Interfaces;

namespace DeviceConfigurator.Impl.Data.BaseData
{
    internal class DictionaryDeviceData<T> : DeviceData , IDeviceDataDictionary, IDeviceDataEnum
    {
        private Dictionary<string, T> _arrayData;
        private object _arrayDataLock = new object();

        public event DeviceDataDictEvent DictChanged;
        public DictionaryDeviceData(CreateData createData) : base(createData)
        {
            // The creator must be a CreateDictionaryData<T>; with any other type the as-cast gives
            // null and the next line throws NullReferenceException. The dictionary is taken by
            // reference, not copied.
            var dictCd = createData as CreateDictionaryData<T>;
            _arrayData = dictCd.DictionaryT;
            EnumValues = this;
        }

        public IList<string> AvailableKeys
        {
            get
            {
                lock (_arrayDataLock)
                {
                    return _arrayData.Keys.ToList();
                }
            }
        }

        public IList<string> Labels
        {
            get
            {
                var labels = new List<string>();
                lock (_arrayDataLock)
                {
                    _arrayData.Values.ToList().ForEach(v => labels.Add(v.ToString()));
                }
                return labels;
            }
        }

        public override void ResetValue()
        {
            // Selects the first key; on an empty dictionary FirstOrDefault yields null, which
            // clears the value.
            Value = _arrayData.Keys.FirstOrDefault();
        }

        public override object Value
        {
            get => Data;
            // Strings go through key or label lookup, null clears the value, and any other type
            // throws InvalidCastException even when it is a T.
            set
            {
                if (value is string)
                {
                    SetKeyValue(value as string);
                }
                else if (value == null)
                {
                        SetValue(value);
                }
                else
                {
                    throw new InvalidCastException($"Provided value is not {typeof(T)}. \"{Name}\" val {value?.ToString() ?? "null"}");
                }

                
            }
        }
        
        
        public string KeyValue
        {
            get => Value == null ? String.Empty :Value.ToString();
            set => SetKeyValue(value);
        }
        protected override void SetParsedValue(double parsed)
        {
            // A parsed number becomes its text, for example 3.0 becomes "3", and is then looked up
            // as a key or label; if nothing matches, the value stays unchanged.
            Value = parsed.ToString();
        }

        public IList<KeyValuePair<string, object>> Items
        {
            get
            {
                var items = new List<KeyValuePair<string, object>>();
                foreach (var item in _arrayData)
                {
                    items.Add(new KeyValuePair<string, object>(item.Key, item.Value));
                }
                return items;
            }
        }

        /// <summary>
        /// An exact key wins; otherwise every entry whose label equals the text is tried, so when
        /// two labels match, the last one in enumeration order is kept. Unknown text changes
        /// nothing.
        /// </summary>
        public void SetKeyValue(string keyName)
        {
            lock (_arrayDataLock)
            {
                T value;
                if (_arrayData.TryGetValue(keyName, out value))
                {
                    SetValue(keyName);
                    return;
                }
				// value is not a key but may be it's value (entry)
                foreach (string key in _arrayData.Keys)
                {
                    value = _arrayData[key];
                    // Compares T's Equals with a string, so label matching finds entries only when
                    // T compares equal to string text, as a string T does.
                    if (value.Equals(keyName))
                        SetValue(key);
                }
            }
            
        }
        
        public void AddValue(string key, T value)
        {
            lock (_arrayDataLock)
            {
                if (_arrayData.ContainsKey(key))
                {
                    _arrayData[key] = value;
                }
                else
                {
                    _arrayData.Add(key, value);
                }
            }
            DictChanged?.Invoke(this);
        }

        public void ClearValues()
        {
            lock (_arrayDataLock)
            {
                _arrayData.Clear();
            }
            DictChanged?.Invoke(this);
        }
        /// <summary>
        /// If the removed key was the current value, the value is reset to default(T), which is
        /// null for reference types.
        /// </summary>
        public void RemoveValue(string key)
        {
            lock (_arrayDataLock)
            {
                _arrayData.Remove(key);
                if (Value != null && Value.Equals(key))
                {
                    SetValue<T>(default(T));
                }
            }
            DictChanged?.Invoke(this);
        }

        public override string StringValue()
        {
            string stringValue = string.Empty;
            lock (_arrayDataLock)
            {
                // Looks up the label for the current key; with no value or a key no longer in the
                // dictionary the text is null, and AddPrefixSuffix returns it unchanged when there
                // is no formatter.
                stringValue = Value != null && _arrayData.ContainsKey(Value.ToString())
                    ? _arrayData[Value.ToString()].ToString() : null;
            }

            return AddPrefixSuffix(stringValue);
        }

        public override bool IsVisibleForValue(string dependantValue)
        {
            // Shows the dependant only when the current key matches its expected value, ignoring
            // case; no value means hidden.
            if (Value != null && Value.ToString().Equals(dependantValue, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        protected override DeviceData CreateCopy(CreateData data)
        {
            return new DictionaryDeviceData<T>(new CreateDictionaryData<T>(data){DictionaryT = this._arrayData});
        }

        IDeviceDataEnum IDeviceDataEnum.Clone()
        {
            return (IDeviceDataEnum)Clone();
        }

        protected override void FillClonedData(DeviceData destData)
        {
            var thisDest = (IDeviceDataDictionary) destData;
        }
    }
}

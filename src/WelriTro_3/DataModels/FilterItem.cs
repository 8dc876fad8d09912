using WelriTro_3.ItemSelection;

namespace WelriTro_3.DataModels
{
    /// <summary>
    /// One filter of the device's event history: either one event code, or the item that stands
    /// for all events (AllValues). An event filter starts disabled and is enabled once its event
    /// shows up in the history.
    /// </summary>
    public class FilterItem : SelectableItem
    {
        /// <summary>
        /// The item for all events; it starts enabled and selected.
        /// </summary>
        public FilterItem(string name)
            : base(name, null)
        {
            AllValues = true;
            Value = string.Empty;
            ValueToCompare = -1;
            IsEnabled = true;
            InternalSelect(true);
        }

        /// <summary>
        /// The item for one event code; value is the event's text from the device configuration.
        /// </summary>
        public FilterItem(string name, string value, int valueToCompare)
            : base(name, null)
        {
            Value = value;
            ValueToCompare = valueToCompare;
        }

        public bool AllValues { get; private set; }

        /// <summary>
        /// The event's text, as the configuration's events dictionary gives it.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// The event code, compared with the Type element of a history record.
        /// </summary>
        public int ValueToCompare { get; private set; }
    }
}

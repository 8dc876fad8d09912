using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DeviceConfigurator.Impl.Data.TypeData
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Adds the items in order, one Add, and so one notification, per item.
        /// </summary>
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
                collection.Add(item);
        }
    }
}

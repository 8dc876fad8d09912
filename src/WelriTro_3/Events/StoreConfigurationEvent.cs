/*
 * Declares the Prism event-aggregator message types that components use to pass requests and
 * notifications, plus the small payload classes some of them carry. Each event class is an empty
 * subclass of PubSubEvent or PubSubEvent<T>. It adds no behaviour: its type alone identifies the
 * channel, and T fixes the payload a subscriber receives. Components fetch an event from the
 * aggregator by its type, then publish on it or subscribe to it, so publisher and subscriber share
 * only the class declared here. Events without a type argument carry no data and act as plain
 * signals.
 */
using ModbusConnector.Interfaces;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Prism.Events;
using WelriTro_3.Interfaces;
using WelriTro_3.ViewModels.TreeViewModels;
using DeviceConfigurator.Impl.Data.TypeData;
using DeviceConfigurator.Interfaces;

namespace WelriTro_3.Events
{
    #region Orden de almacenar una configuración en la aplicación
    /// <summary>
    /// Payload-free events such as this one are only signals: subscribers receive no data, and the
    /// class name alone identifies the message.
    /// </summary>
    class StoreConfiguration : PubSubEvent
    {
        
    }
    #endregion

    #region Fin de almacenar una configuración en la aplicación
    class StoreConfigurationShoottingDown : PubSubEvent
    {

    }
    #endregion

    #region Confirmación de almacenado perfecto

    class StoreConfigurationConfirmed : PubSubEvent
    {

    }
    #endregion

    #region Orden de carga desde el ViewModel

    class LoadConfiguration : PubSubEvent
    {

    }
    #endregion

    #region Confirmación de cargado correcto

    /// <summary>
    /// Unlike LoadConfiguration, which carries nothing, this event carries a
    /// DevicesTreeItemViewModel.
    /// </summary>
    class LoadConfigurationConfirmed : PubSubEvent<DevicesTreeItemViewModel>
    {

    }
    #endregion

    #region Confirma el borrado de un grupo de dispositivos

    /// <summary>
    /// The Confirm events for device groups, groups and single elements carry a string, while each
    /// matching Confirmed event carries a bool; DropAllConfirm alone carries nothing.
    /// </summary>
    class DropAllDevicesInGroupConfirm : PubSubEvent<string>
    {
    }
    #endregion

    #region Confirmación de borrado de un grupo de dispositivos

    class DropAllDevicesInGroupConfirmed : PubSubEvent<bool>
    {

    }
    #endregion

    #region Confirma el borrado de un grupo

    class DropGroupConfirm : PubSubEvent<string>
    {

    }
    #endregion

    #region Confirmación de borrado de un grupo

    class DropGroupConfirmed : PubSubEvent<bool>
    {

    }
    #endregion

    #region Confirma el borrado de todos los dispositivos

    class DropAllConfirm : PubSubEvent
    {

    }
    #endregion

    #region Confirmación de borrado de todos los dispositivos

    class DropAllConfirmed : PubSubEvent<bool>
    {

    }
    #endregion

    #region Confirma el borrado de un dispositivo

    class DropElementConfirm : PubSubEvent<string>
    {

    }
    #endregion

    #region Confirmación de borrado del elemento

    class DropElementConfirmed : PubSubEvent<bool>
    {

    }
    #endregion

    #region Establecer dos ViewModel para una vista

    /// <summary>
    /// The payload is typed object, so any value can be published, and subscribers must test or
    /// cast it themselves.
    /// </summary>
    class DataContextViewModel : PubSubEvent<object>
    {

    }
    #endregion

    #region Localización de un grupo o dispositivo en el arbol de dispositivos

    /// <summary>
    /// Uses the same IShareableDataModel payload type as RenameEvent, RemoveEvent and RemoveDevice,
    /// so one handler signature fits all four.
    /// </summary>
    class ShowOnTree : PubSubEvent<IShareableDataModel>
    {

    }
    #endregion

    #region Activación / desactivación del sistema de diagnóstico

    class ShowDiagnostic : PubSubEvent<bool>
    {

    }
    #endregion

    #region Mensaje de estado del sistema diagnóstico

    class DiagnosticTabStateEvent : PubSubEvent<DiagnosticTabState>
    {

    }
    #endregion

    #region Mensaje de navegación a un grupo de dispositivos

    class GroupNavigated : PubSubEvent<IPulsarDevicesGroupDataModel>
    {

    }
    #endregion

    #region Mensajes de cierre de aplicación

    class AppClosing : PubSubEvent
    {

    }

    class AppClose : PubSubEvent
    {

    }
    #endregion

    #region Activar panel para el arbol de dispositivos

    class ShowDeviceTree : PubSubEvent<bool>
    {

    }
    #endregion

    #region Activar vista sinóptica por grupos

    class ShowSynopticGroups : PubSubEvent<bool>
    {

    }
    #endregion

    #region Activar barra de herramientas de la vista sinóptica

    class ActivateSynopticViewToolbar : PubSubEvent
    {

    }
    #endregion

    #region Acctivar treeview

    class ActivateTreeview : PubSubEvent
    {

    }
    #endregion

    #region Mostrar alarma desde chat

    /// <summary>
    /// Payload for ShowDeviceAlarm: a name paired with an alarm flag.
    /// </summary>
    public class DeviceAlarmDetails
    {
        public string Name { get; set; }
        public bool AlarmState { get; set; }
    }

    class ShowDeviceAlarm : PubSubEvent<DeviceAlarmDetails>
    {

    }
    #endregion

    #region Mostrar información desde el chat

    public class InfoDetails
    {
        public string Message { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// A WPF MessageBoxImage value, so the payload carries an icon kind next to the text and
        /// title.
        /// </summary>
        public System.Windows.MessageBoxImage Image { get; set; }
    }


    class Info : PubSubEvent<InfoDetails>
    {

    }
    #endregion


    #region interactuar con gráfico

    class ExportChartToFile : PubSubEvent
    {

    }

    class ExportChartToCSVFile : PubSubEvent
    {

    }


    class ExportBatteryChartToFile : PubSubEvent
    {

    }

    class ExportBatteryChartToCSVFile : PubSubEvent
    {

    }

    class ExportHistoryToFile : PubSubEvent
    {

    }

    #endregion

    #region Almacenar/Recuperar configuración

    class StoreConfigurationWithFileSelect : PubSubEvent
    { }

    class ReStoreConfigurationWithFileSelect : PubSubEvent
    { }
    #endregion

    #region Renombrar un dispositivo o grupo
    public class RenameEvent : PubSubEvent<IShareableDataModel>
    { }
    #endregion

    #region Eliminar un dispositivo o grupo
    public class RemoveEvent : PubSubEvent<IShareableDataModel>
    { }
    #endregion

    #region Eliminar un dispositivo 
    public class RemoveDevice : PubSubEvent<IShareableDataModel>
    { }
    #endregion

    #region Buscar un dispositivo o grupo padre

    public class ParentSelectionWithParams
    {
        public IShareableDataModel DataModel { get; set; }
        /// <summary>
        /// Param is an untyped object, so the publisher can attach any extra value beside the data
        /// model; subscribers must cast it.
        /// </summary>
        public object Param { get; set; }
    }

    public class SelectParent : PubSubEvent<ParentSelectionWithParams>
    { }
    #endregion

    #region Borrar de la configuración todos los dispositivos de un grupo
    class DropAllDevicesInGroup : PubSubEvent<IPulsarDevicesGroupDataModel>
    {

    }
    #endregion

    #region Borrar de la configuración un grupo
    class DropGroup : PubSubEvent<IPulsarDevicesGroupDataModel>
    {

    }
    #endregion

    #region Borrar de la configuración todos los dispositivos
    class DropAll : PubSubEvent
    {

    }
    #endregion

    #region Borrar de la configuración un dispositivo
    class DropOrdersEvent : PubSubEvent<object>
    {

    }
    #endregion

    #region Funcionalidad de filtrado del histórico de mensajes
    class HistoryFilterItemEvent : PubSubEvent<System.Collections.Generic.List<DataModels.FilterItem>>
    {

    }
    class HistoryItemEnable : PubSubEvent<string>
    {

    }
    #endregion

    #region ListBoxWidow

    /// <summary>
    /// Payload for ItemsListEvent. Every constructor reaches the parameterless one, so construction
    /// never leaves ItemsList null, and AcceptButtonVisible starts true.
    /// </summary>
    public class Items
    {
        public Items()
        {
            this.ItemsList = new System.Collections.ObjectModel.ObservableCollection<ItemSelection.SelectableItem>();
            this.AcceptButtonVisible = true;
        }

        public Items(string title)
            : this()
        {
            this.Title = title;
        }

        /// <summary>
        /// Runs this() and then this(title) first, so the given flag overwrites the default true.
        /// </summary>
        public Items(string title, bool acceptButtonvisible)
            : this(title)
        {
            this.AcceptButtonVisible = acceptButtonvisible;
        }

        /// <summary>
        /// AcceptButtonVisible stays true here; the given items are added to the empty collection
        /// created by the parameterless constructor.
        /// </summary>
        public Items(string title, List<ItemSelection.SelectableItem> items)
            : this(title)
        {
            this.ItemsList.AddRange(items);
        }

        public string Title { get; set; }
        /// <summary>
        /// SelectMessage and MultiSelection are set by no constructor, so they keep their defaults,
        /// null and false, unless assigned.
        /// </summary>
        public string SelectMessage { get; set; }
        public bool AcceptButtonVisible { get; set; }
        public bool MultiSelection { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<ItemSelection.SelectableItem> ItemsList { get; set; }
    }

    class ItemsListEvent : PubSubEvent<Items>
    {

    }

    /// <summary>
    /// ItemsListEvent carries a whole Items list, while this event carries a single SelectableItem.
    /// </summary>
    class ItemsListSelectedEvent : PubSubEvent<ItemSelection.SelectableItem>
    {

    }
    #endregion

    #region Evento que comunica la orden a actualizar a la vista de la carga de las baterias externas
    class UpdateBatteryChartOrderEvent : PubSubEvent<IOrder>
    {

    }
    #endregion
}

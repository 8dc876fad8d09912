/*
 * Group table whose member list holds the shared data models themselves: added models go straight
 * into the base members list, and GetDataModel hands each member back unchanged because no tile
 * wraps it.
 */
using DeviceConfigurator.Impl.Data.TypeData;
using DeviceConfigurator.Interfaces;
using WelriTro_3.ViewModels.Groupview;
using Prism.Events;
using Prism.Regions;
using System.Collections.Generic;

namespace WelriTro_3.ViewModels
{
    public class GroupTableViewModel : GroupViewBaseViewModel
    {
        public GroupTableViewModel(IRegionManager regionManager, IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
        }

        protected override void AddElements(List<IShareableDataModel> listToAdd)
        {
            _members.AddRange(listToAdd);
        }

        protected override IShareableDataModel GetDataModel(IShareableDataModel model)
        {
            return model;
        }
    }
}

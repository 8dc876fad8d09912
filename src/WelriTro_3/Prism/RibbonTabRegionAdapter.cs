/*
 * Prism region adapter that binds a region to a Fluent RibbonTabItem and treats its Groups
 * collection as the region's content. Groups already on the tab are first added to the region as
 * views. After that, changes to the region's Views collection are copied into Groups: additions
 * are appended, removals are taken out, and a Reset rebuilds Groups from the full views list.
 * Replace and Move are ignored.
 */
using Fluent;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Controls;

namespace WelriTro_3.Prism
{
    public class RibbonTabRegionAdapter : RegionAdapterBase<RibbonTabItem>
    {
        public RibbonTabRegionAdapter(IRegionBehaviorFactory regionBehaviorFactory)
            : base(regionBehaviorFactory)
        {

        }

        protected override void Adapt(IRegion region, RibbonTabItem regionTarget)
        {
            // Existing groups are added to the region before the handler below is attached, so
            // adding them raises no notification that would put them into Groups a second time.
            if (regionTarget.Groups.Count > 0)
            {
                foreach (var item in regionTarget.Groups)
                {
                    region.Add(item);
                }
            }

            ((INotifyCollectionChanged)region.Views).CollectionChanged +=
                (sender, e) =>
                {
                    switch (e.Action)
                    {
                        case NotifyCollectionChangedAction.Add:
                            {
                                // The foreach casts each item to RibbonGroupBox, so a view of any
                                // other type throws InvalidCastException here.
                                foreach (Fluent.RibbonGroupBox item in e.NewItems)
                                {
                                    regionTarget.Groups.Add(item);
                                }
                            }
                            break;
                        case NotifyCollectionChangedAction.Remove:
                            {
                                foreach (Fluent.RibbonGroupBox item in e.OldItems)
                                {
                                    regionTarget.Groups.Remove(item);
                                }
                            }
                            break;
                        case NotifyCollectionChangedAction.Reset:
                            {
                                // sender is the views collection that raised the event; Groups is
                                // cleared and refilled from it, in that collection's enumeration
                                // order.
                                IViewsCollection viewsCollection = sender as IViewsCollection;

                                regionTarget.Groups.Clear();

                                foreach (Fluent.RibbonGroupBox item in viewsCollection)
                                {
                                    regionTarget.Groups.Add(item);
                                }
                            }
                            break;
                        case NotifyCollectionChangedAction.Replace:
                        case NotifyCollectionChangedAction.Move:
                            break;
                    }
                };
        }
        
        /// <summary>
        /// In an AllActiveRegion every added view is also active.
        /// </summary>
        protected override IRegion CreateRegion()
        {
            return new AllActiveRegion();
        }

    }
}

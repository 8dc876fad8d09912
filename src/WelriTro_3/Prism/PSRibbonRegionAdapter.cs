/*
 * Prism region adapter that lets a Fluent Ribbon host a region by mirroring the region's active
 * views into the ribbon's Tabs collection. Adapt subscribes once to the region's ActiveViews
 * changes. Added views are appended as tabs and removed views are taken out; views that are not
 * PSRibbonTabItem are ignored.
 */
using Fluent;
using WelriTro_3.PSRibbon;
using Prism.Regions;
using System;
using System.Collections.Specialized;


namespace WelriTro_3.Prism
{

    class PSRibbonRegionAdapter : RegionAdapterBase<Ribbon>
    {
        public PSRibbonRegionAdapter(IRegionBehaviorFactory behaviorFactory)
            : base(behaviorFactory)
        {
        }

        protected override void Adapt(IRegion region, Ribbon regionTarget)
        {
            if (region == null)
            {
                throw new ArgumentNullException("region");
            }
            if (regionTarget == null)
            {
                throw new ArgumentNullException("regionTarget");
            }

            // Only Add and Remove are handled; Reset, Replace and Move fall through the switch
            // without touching Tabs.
            region.ActiveViews.CollectionChanged +=

                delegate(object s, NotifyCollectionChangedEventArgs args)
                {
                    switch (args.Action)
                    {
                        case NotifyCollectionChangedAction.Add:
                            {
                                foreach (object view in args.NewItems)
                                {
                                    AddViewToRegion(view, regionTarget);
                                }
                            } break;
                        case NotifyCollectionChangedAction.Remove:
                            {
                                foreach (object view in args.OldItems)
                                {
                                    RemoveViewFromRegion(view, regionTarget);
                                }
                            } break;
                    }
                };
        }

        /// <summary>
        /// AllActiveRegion keeps every added view active, so any view added to the region also
        /// shows up in ActiveViews and reaches the handler above.
        /// </summary>
        protected override IRegion CreateRegion()
        {
            return new AllActiveRegion();
        }

        private static void AddViewToRegion(object view, Ribbon ribbon)
        {
            // The type test filters views: any other view stays in the region but never appears on
            // the ribbon.
            if (view is PSRibbonTabItem)
                ribbon.Tabs.Add((PSRibbonTabItem)view);
        }

        private static void RemoveViewFromRegion(object view, Ribbon ribbon)
        {
            if (view is PSRibbonTabItem)
                ribbon.Tabs.Remove((PSRibbonTabItem)view);
        }
    }
}

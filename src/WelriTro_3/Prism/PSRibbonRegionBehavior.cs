/*
 * Prism region behavior that builds ribbon tabs for views activated in the main content region,
 * and only there. When a view that implements IView and has no tabs yet becomes active, each
 * RibbonTabAttribute on its class names a tab type. One tab is created per attribute, bound to the
 * view's DataModel and stored in view.RibbonTabs. Within one change notification, only the first
 * tab created is marked selected.
 */
using Prism.Regions;
using System;
using WelriTro_3.Infrastructure;
using WelriTro_3.Interfaces;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using WelriTro_3.PSRibbon;

namespace WelriTro_3.Prism
{

    class PSRibbonRegionBehavior : RegionBehavior
    {
        public const string BehaviorKey = "RibbonRegionBehavior";

        protected override void OnAttach()
        {
            // No handler is attached for other regions, so the behavior does nothing there.
            if (Region.Name == RegionNames.MainContentRegionName)
            {
                Region.ActiveViews.CollectionChanged += ActiveViews_CollectionChanged;
            }
        }

        private void ActiveViews_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // selected starts true and is cleared after the first tab, across all views in the
                // notification; for example, two views with two attributes each give true, false,
                // false, false.
                var selected = true;
                foreach (var newView in e.NewItems)
                {
                    var view = newView as IView;
                    // Count <= 0 acts as a once-only guard, so re-activating a view that already
                    // has tabs creates no duplicates; objects that are not IView are skipped.
                    if (view != null && view.RibbonTabs.Count <= 0)
                    {
                        var tabs = GetCustomAttributes<RibbonTabAttribute>(newView.GetType());
                        foreach (var ribbonTab in tabs)
                        {
                            // The attribute's Type needs a parameterless constructor and must be
                            // PSRibbonTabItem or derive from it; otherwise the creation or the
                            // cast throws.
                            var tab = (PSRibbonTabItem)Activator.CreateInstance(ribbonTab.Type);
                            tab.ViewModel = view.DataModel;
                            view.RibbonTabs.Add(tab);
                            tab.IsSelected = selected;
                            if (selected)
                                selected = false;
                        }
                    }
                }
            }
        }

        private IEnumerable<T> GetCustomAttributes<T>(Type type)
        {
            // inherit: true also searches base classes, and OfType narrows the returned object
            // array to T.
            object[] customAttrs = type.GetCustomAttributes(typeof(T), inherit: true);
            return customAttrs.OfType<T>();
        }
    }

}

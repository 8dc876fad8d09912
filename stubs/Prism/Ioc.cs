// Stand-in for Prism's container helpers (Prism.Ioc): registration of a view for region navigation
// in the Unity container. UnityBootstrapper's region manager creates a navigation target by
// resolving `object` under the target's name.
using System;
using Unity;

namespace Prism.Ioc
{
    public static class NavigationRegistrationExtensions
    {
        /// <summary>
        /// Registers TView as the view RequestNavigate creates for the name (by default the type's
        /// name); a new instance is made each time navigation finds no view to reuse.
        /// </summary>
        public static IUnityContainer RegisterTypeForNavigation<TView>(this IUnityContainer container, string name = null)
        {
            if (container == null)
            {
                throw new ArgumentNullException(nameof(container));
            }
            return container.RegisterType(typeof(object), typeof(TView), name ?? typeof(TView).Name);
        }
    }
}

// Stand-in for Prism's region behaviours (Prism.Regions): objects attached to a region when it is
// created, registered by key in a behaviour factory; each region created by an adapter gets one new
// instance of every registered behaviour.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Prism.Regions
{
    public interface IRegionBehavior
    {
        IRegion Region { get; set; }

        void Attach();
    }

    public abstract class RegionBehavior : IRegionBehavior
    {
        public IRegion Region { get; set; }

        public void Attach()
        {
            if (Region == null)
            {
                throw new InvalidOperationException("The behaviour has no region to attach to.");
            }
            OnAttach();
        }

        protected abstract void OnAttach();
    }

    /// <summary>The behaviours attached to one region, by key.</summary>
    public interface IRegionBehaviorCollection : IEnumerable<KeyValuePair<string, IRegionBehavior>>
    {
        /// <summary>Sets the behaviour's Region, attaches it and keeps it under the key.</summary>
        void Add(string key, IRegionBehavior regionBehavior);

        bool ContainsKey(string key);

        IRegionBehavior this[string key] { get; }
    }

    internal sealed class RegionBehaviorCollection : IRegionBehaviorCollection
    {
        private readonly IRegion _region;
        private readonly Dictionary<string, IRegionBehavior> _behaviors = new Dictionary<string, IRegionBehavior>();

        public RegionBehaviorCollection(IRegion region)
        {
            _region = region;
        }

        public void Add(string key, IRegionBehavior regionBehavior)
        {
            if (regionBehavior == null)
            {
                throw new ArgumentNullException(nameof(regionBehavior));
            }
            _behaviors.Add(key, regionBehavior);
            regionBehavior.Region = _region;
            regionBehavior.Attach();
        }

        public bool ContainsKey(string key)
        {
            return _behaviors.ContainsKey(key);
        }

        public IRegionBehavior this[string key]
        {
            get { return _behaviors[key]; }
        }

        public IEnumerator<KeyValuePair<string, IRegionBehavior>> GetEnumerator()
        {
            return _behaviors.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The behaviour types every new region gets, by key, in registration order.</summary>
    public interface IRegionBehaviorFactory : IEnumerable<string>
    {
        /// <summary>Registers a type implementing IRegionBehavior, unless the key is taken.</summary>
        void AddIfMissing(string behaviorKey, Type behaviorType);

        bool ContainsKey(string behaviorKey);

        /// <summary>A new instance of the type registered under the key.</summary>
        IRegionBehavior CreateFromKey(string key);
    }

    /// <summary>Creates behaviours with their parameterless constructors.</summary>
    public class RegionBehaviorFactory : IRegionBehaviorFactory
    {
        private readonly List<string> _keys = new List<string>();
        private readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();

        public void AddIfMissing(string behaviorKey, Type behaviorType)
        {
            if (behaviorType == null)
            {
                throw new ArgumentNullException(nameof(behaviorType));
            }
            if (!typeof(IRegionBehavior).IsAssignableFrom(behaviorType))
            {
                throw new ArgumentException(behaviorType.FullName + " does not implement IRegionBehavior.", nameof(behaviorType));
            }
            if (!_types.ContainsKey(behaviorKey))
            {
                _keys.Add(behaviorKey);
                _types.Add(behaviorKey, behaviorType);
            }
        }

        public bool ContainsKey(string behaviorKey)
        {
            return _types.ContainsKey(behaviorKey);
        }

        public IRegionBehavior CreateFromKey(string key)
        {
            return (IRegionBehavior)Activator.CreateInstance(_types[key]);
        }

        public IEnumerator<string> GetEnumerator()
        {
            return _keys.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

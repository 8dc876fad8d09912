// Stand-in for Prism's event aggregator (Prism.Events): typed publish/subscribe events looked up
// by type. Handlers run synchronously on the publishing thread, in subscription order, and are held
// by strong references until they are unsubscribed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prism.Events
{
    /// <summary>Identifies one subscription; returned by Subscribe.</summary>
    public sealed class SubscriptionToken
    {
    }

    /// <summary>Base of every event: the list of subscriptions, safe to use from any thread.</summary>
    public abstract class EventBase
    {
        private readonly List<KeyValuePair<SubscriptionToken, Delegate>> _subscriptions =
            new List<KeyValuePair<SubscriptionToken, Delegate>>();

        protected SubscriptionToken InternalSubscribe(Delegate handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }
            var token = new SubscriptionToken();
            lock (_subscriptions)
            {
                _subscriptions.Add(new KeyValuePair<SubscriptionToken, Delegate>(token, handler));
            }
            return token;
        }

        /// <summary>Removes the first subscription made with an equal delegate.</summary>
        protected void InternalUnsubscribe(Delegate handler)
        {
            lock (_subscriptions)
            {
                int index = _subscriptions.FindIndex(s => s.Value.Equals(handler));
                if (index >= 0)
                {
                    _subscriptions.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// The handlers as they are when publishing starts, so a handler may subscribe or
        /// unsubscribe while it runs.
        /// </summary>
        protected IList<Delegate> Handlers()
        {
            lock (_subscriptions)
            {
                return _subscriptions.Select(s => s.Value).ToList();
            }
        }

        public void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(s => s.Key == token);
            }
        }

        public bool Contains(SubscriptionToken token)
        {
            lock (_subscriptions)
            {
                return _subscriptions.Any(s => s.Key == token);
            }
        }
    }

    /// <summary>An event without payload.</summary>
    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action)
        {
            return InternalSubscribe(action);
        }

        public void Unsubscribe(Action action)
        {
            InternalUnsubscribe(action);
        }

        public void Publish()
        {
            foreach (Action handler in Handlers())
            {
                handler();
            }
        }
    }

    /// <summary>An event with a payload of type T.</summary>
    public class PubSubEvent<T> : EventBase
    {
        public SubscriptionToken Subscribe(Action<T> action)
        {
            return InternalSubscribe(action);
        }

        public void Unsubscribe(Action<T> action)
        {
            InternalUnsubscribe(action);
        }

        public void Publish(T payload)
        {
            foreach (Action<T> handler in Handlers())
            {
                handler(payload);
            }
        }
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    /// <summary>Keeps one instance of each event type, created on first request.</summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                EventBase existing;
                if (!_events.TryGetValue(typeof(TEventType), out existing))
                {
                    existing = new TEventType();
                    _events.Add(typeof(TEventType), existing);
                }
                return (TEventType)existing;
            }
        }
    }
}

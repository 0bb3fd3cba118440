using System.Collections.Generic;
using System.Linq;

namespace FireRender.Types.Events
{
    /// <summary>
    /// Holds subscribers by strong reference until they unsubscribe. Publish calls the handlers
    /// synchronously on the publishing thread, in subscription order, outside the lock, so a
    /// handler may subscribe, unsubscribe or publish in turn.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly List<object> _subscribers = new List<object>();

        public void Subscribe(object subscriber)
        {
            lock (_subscribers)
            {
                if (subscriber != null && !_subscribers.Contains(subscriber))
                {
                    _subscribers.Add(subscriber);
                }
            }
        }

        public void Unsubscribe(object subscriber)
        {
            lock (_subscribers)
            {
                _subscribers.Remove(subscriber);
            }
        }

        public void Publish<T>(T message)
        {
            List<IEventHandler<T>> handlers;
            lock (_subscribers)
            {
                handlers = _subscribers.OfType<IEventHandler<T>>().ToList();
            }

            foreach (var handler in handlers)
            {
                handler.Handle(message);
            }
        }
    }
}

/*
 * Checks that EventAggregator delivers a message to each subscriber with a handler for its type,
 * on the publishing thread. Subscribing twice delivers once, objects without handlers are accepted
 * and ignored, and explicitly implemented handlers are reached. After Unsubscribe a handler gets
 * nothing more.
 */
using System.Collections.Generic;
using System.Threading;
using FireRender.Types.Data;
using FireRender.Types.Events;
using Xunit;

namespace FireRender.Tests.Types
{
    /// <summary>
    /// Messages reach every subscribed handler of their type, on the publishing thread.
    /// </summary>
    public class EventTests
    {
        private class ImplicitHandler : IEventHandler<SceneSettingsChanged>, IEventHandler<RenderComplete>
        {
            public readonly List<object> Received = new List<object>();
            /// <summary>
            /// Set only by the SceneSettingsChanged handler, so it shows which thread delivered
            /// that message.
            /// </summary>
            public int Thread;
            public void Handle(SceneSettingsChanged message) { Received.Add(message); Thread = System.Threading.Thread.CurrentThread.ManagedThreadId; }
            public void Handle(RenderComplete message) => Received.Add(message);
        }

        private class ExplicitHandler : IEventHandler<SceneSettingsChanged>
        {
            public readonly List<object> Received = new List<object>();
            void IEventHandler<SceneSettingsChanged>.Handle(SceneSettingsChanged message) => Received.Add(message);
        }

        [Fact]
        public void PublishedMessagesReachSubscribersUntilUnsubscribed()
        {
            IEventAggregator events = new EventAggregator();
            var first = new ImplicitHandler();
            var second = new ExplicitHandler();
            var bystander = new object();
            events.Subscribe(first);
            // Subscribing twice still gives one delivery per message, as the single entry below
            // shows.
            events.Subscribe(first);
            events.Subscribe(second);
            // An object with no handlers can be subscribed without error and receives nothing.
            events.Subscribe(bystander);

            var message = new SceneSettingsChanged(new SceneSettingsData());
            events.Publish(message);
            // Neither handler takes RenderError, so it is recorded nowhere.
            events.Publish(new RenderError("x", false));

            Assert.Equal(new object[] { message }, first.Received);
            Assert.Equal(new object[] { message }, second.Received);
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, first.Thread);

            events.Unsubscribe(second);
            events.Publish(new RenderComplete());
            events.Publish(message);

            // first now holds the first message, the RenderComplete and the repeated message:
            // three in all.
            Assert.Equal(3, first.Received.Count);
            Assert.Single(second.Received);
        }
    }
}

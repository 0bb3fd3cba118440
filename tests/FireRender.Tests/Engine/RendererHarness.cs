/*
 * Stands in for the add-in around an RprRenderer: it owns the EventAggregator, subscribes itself
 * and then initializes the renderer. It records each message of the six handled types in arrival
 * order. Tests publish settings through it, then poll the record with Received or WaitFor, which
 * compare against every message since construction or the last ClearReceived. Dispose terminates
 * the renderer before disposing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FireRender.LANLETRA.RenderEngine.Cameras;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using FireRender.Types.Events;

namespace FireRender.Tests.Engine
{
    /// <summary>
    /// Plays the add-in's part for the engine tests: an event aggregator and an initialized
    /// renderer, with every message the engine publishes recorded in order.
    /// </summary>
    public sealed class RendererHarness : IDisposable,
        IEventHandler<IterationComplete>, IEventHandler<RenderComplete>, IEventHandler<RenderError>,
        IEventHandler<RenderAutoSave>, IEventHandler<RenderCompletionChanged>, IEventHandler<RprCameraChanged>
    {
        /// <summary>
        /// Written by the Handle methods and read by the test thread; every access locks the list
        /// itself.
        /// </summary>
        private readonly List<object> _received = new List<object>();

        public EventAggregator Events { get; } = new EventAggregator();
        public RprRenderer Renderer { get; }
        public RprRendererSystems Systems => Renderer.Systems;

        public RendererHarness()
        {
            // Subscribing before the renderer is created means messages published during
            // Initialize are recorded as well.
            Events.Subscribe(this);
            Renderer = new RprRenderer(Events);
            Renderer.Initialize();
        }

        /// <summary>
        /// Scene settings that stop the render after the given number of passes.
        /// </summary>
        public static SceneSettingsData PassLimit(uint passes)
        {
            var data = new SceneSettingsData();
            data.RenderCompletion.Behavior = CompletionType.PassLimit;
            data.RenderCompletion.PassLimit.LimitCount = passes;
            return data;
        }

        public void Publish<T>(T message) => Events.Publish(message);

        public List<T> Received<T>()
        {
            lock (_received)
            {
                // A copy is returned so callers can enumerate it after the lock is released.
                return _received.OfType<T>().ToList();
            }
        }

        /// <summary>
        /// Clearing lets a later WaitFor ignore messages that arrived before this point.
        /// </summary>
        public void ClearReceived()
        {
            lock (_received)
            {
                _received.Clear();
            }
        }

        /// <summary>
        /// Waits until a message of type T that matches arrives; false on timeout.
        /// </summary>
        public bool WaitFor<T>(Func<T, bool> match = null, int timeoutMs = 20000)
        {
            // The default is 20000 ms, and a timeout returns false rather than throwing.
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < until)
            {
                // A null match accepts any message of type T, already recorded ones included.
                if (Received<T>().Any(m => match == null || match(m)))
                {
                    return true;
                }
                Thread.Sleep(10);
            }
            return false;
        }

        /// <summary>
        /// Publishes the settings, starts and waits for RenderComplete.
        /// </summary>
        public void RenderPasses(uint passes)
        {
            Publish(new SceneSettingsChanged(PassLimit(passes)));
            Renderer.Start();
            // Unlike WaitFor, this turns a timeout into a TimeoutException.
            if (!WaitFor<RenderComplete>())
            {
                throw new TimeoutException("no RenderComplete");
            }
        }

        public void Dispose()
        {
            // Terminate gets 5000 and runs before Dispose.
            Renderer.Terminate(5000);
            Renderer.Dispose();
        }

        private void Record(object message)
        {
            lock (_received)
            {
                _received.Add(message);
            }
        }

        /// <summary>
        /// Only these six types are recorded; the SceneSettingsChanged messages the harness
        /// publishes are not among them.
        /// </summary>
        public void Handle(IterationComplete message) => Record(message);
        public void Handle(RenderComplete message) => Record(message);
        public void Handle(RenderError message) => Record(message);
        public void Handle(RenderAutoSave message) => Record(message);
        public void Handle(RenderCompletionChanged message) => Record(message);
        public void Handle(RprCameraChanged message) => Record(message);
    }
}

/*
 * Base class for render subsystems arranged in a tree. Changed marks a system dirty and raises
 * ChangedEvent; Refresh, called from the renderer's loop, applies a dirty system and then recurses
 * into its children, OR-ing every result into one set of flags. Subclasses override Apply to push
 * their state and say whether to restart, resolve or render interactively. Initialize and Dispose
 * also run over the children, in the order they were added.
 */
using System;
using System.Collections.Generic;

using FireRender.Types.Events;

namespace FireRender.LANLETRA.RenderEngine.Core
{
	public abstract class RprSystem : IDisposable
	{
		public event Action<RprSystem> ChangedEvent;

		protected RprRenderer Renderer { get; }
		protected RprContext Context => Renderer.Context;
		protected IEventAggregator Events { get; }
		protected object Lock { get; } = new object();

		public RprSystem(RprRenderer renderer, IEventAggregator events)
		{
			Renderer = renderer;

			// Each system subscribes itself from construction on, so a subclass implementing event
			// handlers receives messages right away.
			events.Subscribe(this);
			Events = events;
		}

		public virtual void Dispose()
		{
			foreach (var child in _children)
			{
				child.Dispose();
			}

			Events.Unsubscribe(this);
			_children.Clear();
		}

		public virtual void Initialize()
		{
			foreach (var child in _children)
			{
				child.Initialize();
			}
		}

		public void AddChild(RprSystem system)
		{
			_children.Add(system);
		}

		public RefreshFlags Refresh()
		{
			RefreshFlags flags = RefreshFlags.None;

			if (_changed)
			{
				// The flag is cleared before Apply runs, so a Changed raised during Apply leaves
				// the system dirty for the next refresh.
				_changed = false;
				flags |= Apply();
			}

			foreach (var child in _children)
			{
				flags |= child.Refresh();
			}

			return flags;
		}

		protected virtual void Changed()
		{
			_changed = true;
			ChangedEvent?.Invoke(this);
		}

		protected virtual RefreshFlags Apply() => RefreshFlags.None;

		[Flags]
		public enum RefreshFlags
		{
			None = 0,
			/// <summary>
			/// Callers test and combine these values as bit flags.
			/// </summary>
			RestartRender = 0x02,
			ResolveFrameBuffer = 0x04,
			InteractiveMode = 0x08,
		}

		private bool _changed;
		private readonly IList<RprSystem> _children = new List<RprSystem>();
	}
}

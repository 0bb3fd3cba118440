/*
 * Drives progressive rendering on a background thread. Initialize creates the context and the
 * system tree, then starts Update, which loops: it refreshes the systems, renders one pass, and
 * checks whether a pass limit or time limit has been reached. Start, Stop, Pause, Resume and
 * Restart only set flags and timestamps that the loop reads on its next cycle. A refresh that
 * requests a restart makes the loop clear the frame buffers and reset the pass count, switching
 * interactive quality if asked. Completion, progress, autosave and errors are published through
 * the event aggregator.
 */
using System;
using System.Threading;

using FireRender.LANLETRA.RenderEngine.FrameBuffers;
using FireRender.Types.Common;
using FireRender.Types.Data;
using FireRender.Types.Events;

namespace FireRender.LANLETRA.RenderEngine.Core
{
	public class RprRenderer : IDisposable, IEventHandler<SceneSettingsChanged>
	{
		#region Events

		public delegate void RendererEventHandler(RprRenderer renderer);
		public event RendererEventHandler InitializedEvent;
		public event RendererEventHandler TerminatingEvent;

		#endregion

		#region Properties

		public RprContext Context { get; private set; }
		public RprRendererSystems Systems { get; private set; }

		public bool IsInitialized { get; private set; } = false;
		public bool IsStarted { get; private set; } = false;
		public bool IsPaused { get; private set; } = false;
		/// <summary>
		/// IsComplete stays true until a start, stop, restart, or a settings change handled by
		/// Handle recomputes it.
		/// </summary>
		public bool IsRendering => IsStarted && !IsPaused && !IsComplete;

		public bool IsUsingCpu => Context.IsUsingCpu;

		public bool IsComplete => _renderCompletionMatched;

		protected IEventAggregator Events { get; }

		#endregion

		#region Public Methods

		public RprRenderer(IEventAggregator events)
		{
			Events = events;
		}

		/// <summary>
		/// Does nothing unless Initialize has completed, so calling it twice is harmless. The render
		/// thread is stopped first (given five seconds to end its pass), so it no longer uses the
		/// context and systems disposed here.
		/// </summary>
		public void Dispose()
		{
			if (!IsInitialized)
			{
				return;
			}

			Terminate(5000);
			IsInitialized = false;

			TerminatingEvent?.Invoke(this);

			try
			{
				Systems.Dispose();
				Context.Dispose();
			}
			catch (Exception e)
			{
				Log.Error("Error while disposing renderer", e);
			}
			finally
			{
				Events.Unsubscribe(this);
			}

			Log.Info("Renderer shut down");
			Log.MemoryUsage();
		}

		public void Initialize()
		{
			// _renderCompletionData stays null until a SceneSettingsChanged message reaches
			// Handle, and the completion and progress code reads it without a null check.
			Events.Subscribe(this);

			Context = new RprContext();
			Systems = new RprRendererSystems(this, Events);

			ResetRenderCompletion();
			ResetAutosaveTime();
			Systems.Initialize();

			IsInitialized = true;
			InitializedEvent?.Invoke(this);

			IsStarted = false;
			IsPaused = false;
			_running = true;

			// A background thread does not keep the process alive; Terminate joins it.
			_thread = new Thread(Update) { IsBackground = true, Name = "RadeonProRender" };
			_thread.Start();

			Log.Info("Renderer initialized");
		}

		public void Terminate(int timeout)
		{
			_running = false;
			IsStarted = false;

			if (_thread == null)
			{
				return;
			}

			// If the thread does not end within the timeout it is aborted, which Update logs as a
			// ThreadAbortException.
			if (!_thread.Join(timeout))
			{
				_thread.Abort();
			}

			_thread = null;
		}

		public void Start()
		{
			if (IsStarted)
			{
				return;
			}

			// IsStarted is not set here. The render thread sets it on its next cycle and renders
			// nothing in that cycle.
			_starting = true;
			ResetRenderCompletion();
			ResetAutosaveTime();
			_iteration = 0;
		}

		public void Stop()
		{
			// A start still pending on the render thread is cancelled as well.
			if (!IsStarted && !_starting)
			{
				return;
			}

			_starting = false;
			IsStarted = false;
			ResetRenderCompletion();
			ResetAutosaveTime();
		}

		public void Pause()
		{
			if (IsPaused)
			{
				return;
			}

			_renderPauseTime = DateTime.Now;

			IsPaused = true;
		}

		public void Resume()
		{
			if (!IsPaused)
			{
				return;
			}

			// adjust start time so that remaining time doesn't keep decreasing
			TimeSpan pauseDuration = DateTime.Now - _renderPauseTime;
			// For example, after 60 s of rendering and a 30 s pause, the start moves 30 s later,
			// so elapsed time reads 60 s again. Autosave timing is shifted the same way.
			_renderStartTime += pauseDuration;
			_lastAutoSaveTime += pauseDuration;

			IsPaused = false;
		}

		public void Restart()
		{
			ResetRenderCompletion();
			ResetAutosaveTime();
			// The render thread acts on this only while started and not paused. It then clears the
			// frame buffers and resets the pass count, and passes that end before that are not
			// counted.
			_restart = true;
		}

		public void SetIterationLimit(int limit)
		{
			_renderCompletionData.Behavior = CompletionType.PassLimit;
			// A negative limit wraps to a large unsigned value through the cast; for example, -1
			// becomes 4294967295.
			_renderCompletionData.PassLimit.LimitCount = (uint)limit;
		}

		public void SetTimeLimit(int seconds)
		{
			_renderCompletionData.Behavior = CompletionType.TimeLimit;
			// Seconds of 60 or more are carried into minutes and hours by TimeSpan.
			_renderCompletionData.TimeLimit.TimeSpan = new TimeSpan(0, 0, seconds);
		}

		public void AddAovFrameBuffer(Rpr.Aov aov, bool requiresResolve)
		{
			Systems.FrameBuffers.AddAovFrameBuffer(aov, requiresResolve, false);
		}

		public void AddCompositeFrameBuffer(string name, RprCompositeFrameBuffer frameBuffer)
		{
			Systems.FrameBuffers.AddCompositeFrameBuffer(name, frameBuffer);
		}

		#endregion

		#region Private Methods

		public void Handle(SceneSettingsChanged message)
		{
			var renderCompletionData = message.Data.RenderCompletion.Copy();

			// Settings equal by Equals to the stored ones change nothing and publish nothing.
			if (renderCompletionData.Equals(_renderCompletionData))
			{
				return;
			}

			if (_renderCompletionData != null)
			{
				if (renderCompletionData.Behavior != _renderCompletionData.Behavior)
				{
					// Switching between a time limit and a pass limit restarts the completion
					// clock but keeps the pass count.
					ResetRenderCompletion();
				}

				if (renderCompletionData.AutoSave != _renderCompletionData.AutoSave)
				{
					_lastAutoSaveTime = DateTime.Now;
				}
			}

			_renderCompletionData = renderCompletionData;
			// Completion is recomputed at once, so raising a limit can clear IsComplete and let
			// the loop render again, and lowering a limit can end rendering.
			_renderCompletionMatched = AreCompletionCriteriaMet(IsPaused);

			Events.Publish(new RenderCompletionChanged());
		}

		private void ResetRenderCompletion()
		{
			_renderStartTime = DateTime.Now;
			_renderPauseTime = DateTime.Now;
			_renderCompletionMatched = false;
		}

		private void ResetAutosaveTime()
		{
			_lastAutoSaveTime = DateTime.Now;
		}

		private bool CheckCompletionCriteria()
		{
			// Once matched, completion is not checked again, so RenderComplete and its autosave
			// are published once per run.
			if (_renderCompletionMatched)
			{
				return true;
			}

			if (IsPaused)
			{
				return false;
			}

			AutoSaveData autoSaveData = _renderCompletionData.AutoSave;

			if (AreCompletionCriteriaMet())
			{
				_renderCompletionMatched = true;

				Events.Publish(new RenderComplete());

				if (autoSaveData.Enabled)
				{
					Events.Publish(new RenderAutoSave(autoSaveData));
				}

				Log.Info("Render complete - iterations: " + _iteration);

				return true;
			}

			// not finished but autosave condition may be met
			TimeSpan timeSinceAutoSave = DateTime.Now - _lastAutoSaveTime;

			// While rendering continues, autosave fires each time MinuteCycle minutes pass since
			// the last save or reset. For example, with a cycle of 5, it fires at minutes 5, 10
			// and 15 of unpaused time.
			if (autoSaveData.Enabled && timeSinceAutoSave.TotalMinutes >= autoSaveData.MinuteCycle)
			{
				ResetAutosaveTime();
				Events.Publish(new RenderAutoSave(autoSaveData));
			}

			return false;
		}

		private bool AreCompletionCriteriaMet(bool paused = false)
		{
			switch (_renderCompletionData.Behavior)
			{
				case CompletionType.TimeLimit:

					// With no passes yet there is no divisor for the per-pass estimate, so a time
					// limit is never met before the first pass.
					if (_iteration <= 0)
					{
						return false;
					}

					// While paused, the start is shifted by the pause so far, so paused time does
					// not count.
					DateTime renderStartTime = paused ? _renderStartTime + (DateTime.Now - _renderPauseTime) : _renderStartTime;
					TimeSpan renderTime = DateTime.Now - renderStartTime;
					// One average pass time is added so rendering stops when the next pass would
					// overrun the limit. For example, 9 s over 3 passes adds 3 s, giving 12 s,
					// which meets a 10 s limit.
					renderTime += TimeSpan.FromMilliseconds(renderTime.TotalMilliseconds / _iteration);

					return renderTime >= _renderCompletionData.TimeLimit.TimeSpan;

				case CompletionType.PassLimit:
					return _iteration >= _renderCompletionData.PassLimit.LimitCount;
			}

			// Any other completion behavior never ends rendering by itself.
			return false;
		}

		private void Update()
		{
			try
			{
				while (_running)
				{
					Refresh();

					// The cycle that turns a pending start into IsStarted does not render.
					if (_starting)
					{
						IsStarted = true;
						_starting = false;
						continue;
					}

					if (_restart && IsStarted && !IsPaused)
					{
						Systems.FrameBuffers.Clear();
						_restart = false;
						_iteration = 0;
					}

					if (!IsStarted || IsPaused || IsComplete)
					{
						// When there is nothing to render, the loop still refreshes the systems
						// every 50 ms so changes keep being applied.
						Thread.Sleep(50);
						continue;
					}

					RenderIteration();
					CheckCompletionCriteria();
				}
			}
			catch (ThreadAbortException e)
			{
				Log.Error("Render thread aborted", e);
			}
			catch (RprException e)
			{
				Events.Publish(new RenderError(e.ErrorName, e.IsCritical));
				Log.Error("ProRender error during render update", e);
			}
			catch (Exception e)
			{
				Events.Publish(new RenderError("Unknown error", true));
				Log.Error("Error during render update", e);
			}
			finally
			{
				// Any exit from the loop, including an error, leaves the renderer stopped with no
				// running thread.
				IsStarted = false;
				_running = false;
			}
		}

		private void RenderIteration()
		{
			Context.Render();

			// A pass that finishes after a stop, pause or restart request is neither counted nor
			// resolved.
			if (!IsStarted || IsPaused || _restart)
			{
				return;
			}

			_iteration++;
			IterationComplete();
		}

		private void IterationComplete()
		{
			Systems.FrameBuffers.Resolve();

			float progress = CalculateRenderProgress();
			Events.Publish(new IterationComplete(_iteration, progress));
		}

		private float CalculateRenderProgress()
		{
			float progress = 0;

			switch (_renderCompletionData.Behavior)
			{
				case CompletionType.TimeLimit:
					TimeSpan renderTime = DateTime.Now - _renderStartTime;
					double timeLimit = _renderCompletionData.TimeLimit.TimeSpan.TotalMilliseconds;
					// Time progress passes 1 once elapsed time exceeds the limit, and a zero limit
					// reports 1.
					progress = timeLimit <= 0 ? 1 : (float)(renderTime.TotalMilliseconds / timeLimit);
					break;

				case CompletionType.PassLimit:
					uint sampleLimit = _renderCompletionData.PassLimit.LimitCount;
					// For example, 25 passes with a limit of 100 give 0.25.
					progress = _iteration / (float)sampleLimit;
					break;
			}

			return progress;
		}

		private void Refresh()
		{
			var flags = Systems.Refresh();

			// A restart request wins; a resolve requested in the same refresh is not handled in
			// this cycle.
			if (flags.HasFlag(RprSystem.RefreshFlags.RestartRender))
			{
				SetInteractive(flags.HasFlag(RprSystem.RefreshFlags.InteractiveMode));
				Restart();
				return;
			}

			if (flags.HasFlag(RprSystem.RefreshFlags.ResolveFrameBuffer))
			{
				// While rendering, each pass resolves the buffers itself, so only a paused or
				// completed render needs an extra resolve to show the change.
				if (IsPaused || IsComplete)
				{
					IterationComplete();
				}
            }
		}

		private void SetInteractive(bool interactive)
		{
			// The context, frame buffers and floor are updated only when the mode actually flips.
			if (_interactive == interactive)
			{
				return;
			}

			Context.SetInteractive(interactive, Systems.Settings.Quality);
			Systems.FrameBuffers.SetInteractive(interactive);
			Systems.Floor.SetInteractive(interactive);

			_interactive = interactive;
		}

		#endregion

		#region Private Fields

		private Thread _thread;
		private bool _running = false;
		private bool _restart = false;
		private bool _starting = false;
		private bool _interactive = false;

		private int _iteration = 0;

		private DateTime _lastAutoSaveTime = DateTime.Now;
		private DateTime _renderStartTime = DateTime.Now;
		private DateTime _renderPauseTime = DateTime.Now;

		private RenderCompletionData _renderCompletionData;
		private bool _renderCompletionMatched;

		#endregion
	}
}

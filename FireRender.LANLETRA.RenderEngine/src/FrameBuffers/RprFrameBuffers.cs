using System;
using System.Collections.Generic;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.LANLETRA.RenderEngine.Settings;
using FireRender.Types.Common;
using FireRender.Types.Data;
using FireRender.Types.Events;
using static FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.FrameBuffers
{
    /// <summary>
    /// Manager of frame buffers for the LANLETRA renderer.
    ///
    /// Stores all AOVs as well as a set of composite frame buffers and the final output.
    ///
    /// Because during interactive mode we want to minimize the amount of frame buffer data the CPU needs to evaluate,
    /// we (downsample) our frame buffer elements by scaling down all our buffers. During interactive mode we
    /// always maintain a lower resolution.
    ///
    /// We also handle post processing steps such as the application of the output levels.
    /// </summary>
    public class RprFrameBuffers : 
        RprSystem,
        IEventHandler<SceneSettingsChanged>
    {
        /// <summary>
        /// Target width in pixels while editing interactively. For example, a calculated width of
        /// 1600 gives a scale of 400/1600 = 0.25 for every buffer.
        /// </summary>
        private const double InteractiveWidth = 400;
        
        private readonly List<RprFrameBuffer> _frameBuffers;
        private readonly Dictionary<Aov, RprAovFrameBuffer> _aovs;
        private readonly Dictionary<string, RprCompositeFrameBuffer> _composites;
        private readonly RprFrameBufferSpec _spec;

        private OutputLevelsData _outputLevels;

        private bool _resolutionSet;
        
        public float AspectRatio => _spec.CalculatedAspectRatio;

        private RprFrameBuffer Color => GetAovFrameBuffer(Aov.COLOR);

        /// <summary>
        /// COLOR is registered on construction and resolved with output levels, so the color AOV is
        /// always present.
        /// </summary>
        public RprFrameBuffers(RprRenderer renderer, IEventAggregator events) : base(renderer, events)
        {
            _spec = new RprFrameBufferSpec();
            _frameBuffers = new List<RprFrameBuffer>();
            _aovs = new Dictionary<Aov, RprAovFrameBuffer>();
            _composites = new Dictionary<string, RprCompositeFrameBuffer>();
            
            // The color AOV is the default always, it is resolved by rpr.
            AddAovFrameBuffer(Aov.COLOR, true, true);
        }
        
        public override void Dispose()
        {
            foreach (var fb in _frameBuffers)
            {
                fb.Dispose();
            }

            base.Dispose();
        }
        
        /// <summary>
        /// LANLETRA needs to track current AOVs that need to be resolved, register a given AOV with the system
        /// so that it can be resolved.
        /// </summary>
        public void AddAovFrameBuffer(Aov aov, bool requiresResolve, bool applyLevels = false)
        {
            var fb = new RprAovFrameBuffer(Context, aov, requiresResolve, applyLevels);
            // Dictionary.Add throws if the same AOV is registered twice.
            _aovs.Add(aov, fb);
            _frameBuffers.Add(fb);
        }

        /// <summary>
        /// A duplicate name throws here. The composite is also added to the resize and resolve
        /// list, so the manager takes ownership and disposes it.
        /// </summary>
        public void AddCompositeFrameBuffer(string name, RprCompositeFrameBuffer frameBuffer)
        {
            _composites.Add(name, frameBuffer);
            _frameBuffers.Add(frameBuffer);
        }

        public bool IsAovFrameAvailable(Aov aov)
        {
            if (Context == null)
            {
                return false;
            }

            var fb = GetAovFrameBuffer(aov);
            return fb != null && fb.HasPixels;
        }
        
        public bool IsCompositeFrameAvailable(string name)
        {
            if (Context == null)
            {
                return false;
            }

            var fb = GetCompositeFrameBuffer(name);
            return fb != null && fb.HasPixels;
        }
        
        public void Clear()
        {
            lock (Lock)
            {
                foreach (var fb in _frameBuffers)
                {
                    fb.Clear();
                }
            }
        }

        /// <summary>
        /// Resolve all frame buffers.
        /// </summary>
        public void Resolve()
        {
            lock (Lock)
            {
                // Buffers resolve in registration order, so a composite added after its AOVs
                // computes from inputs resolved in the same pass.
                foreach (var fb in _frameBuffers)
                {
                    fb.Resolve();
                }
            }
        }
        
        /// <summary>
        /// Acquire all frame buffers and invoke the specified callback.
        /// This leaves us in control of resolving and updating buffers.
        /// </summary>
        public void Acquire(Action<RprFrameBufferAccessor> callback)
        {
            lock (Lock)
            {
                // The accessor is only valid inside the callback while the lock is held. Keeping
                // it for later reads the buffers without the lock.
                callback.Invoke(new RprFrameBufferAccessor(_aovs, _composites));
            }
        }

        public void RequestAspectRatioChange(float aspectRatio)
        {
            lock (Lock)
            {
                if (_spec.RequestAspectChange(aspectRatio))
                {
                    Changed();
                }
            }
        }
        
        /// <summary>
        /// For efficiency, when we're rendering interactively we always maintain a relatively low frame buffer
        /// resolution. After an interactive session has ended, we resume rendering at final quality.
        /// </summary>
        public void SetInteractive(bool interactive)
        {
            if (interactive)
            {
                // A width of 400 or less keeps its size.
                var scale = (float) Math.Min(1, InteractiveWidth / _spec.CalculatedWidth);
                SetScale(scale);
            }
            else
            {
                SetScale(1);
            }
        }
        
        public override void Initialize()
        {
            base.Initialize();

            Renderer.Systems.Settings.Resolution.ChangedEvent += OnResolutionSettingsChanged;
        }

        /// <summary>
        /// Resize all frame buffers.
        /// </summary>
        protected override RefreshFlags Apply()
        {
            lock (Lock)
            {
                var requiresClear = false;

                foreach (var fb in _frameBuffers)
                {
                    // Only the last buffer's result is kept. All buffers get the same size, so
                    // they normally agree on whether they changed.
                    requiresClear = fb.SetSize(_spec.CalculatedWidth, _spec.CalculatedHeight);
                }
                
                foreach (var fb in _frameBuffers)
                {
                    fb.SetLevels(_outputLevels);
                }

                // Resizing recreates the native buffers, so the composites must be pointed at the
                // new AOV buffers again.
                UpdateComposites();

                // A size change requires a full refresh; a change to levels or aspect only resets
                // the pixels.
                return requiresClear ? RefreshFlags.RestartRender : RefreshFlags.ResolveFrameBuffer;
            }
        }
        
        /// <summary>
        /// Called by the host application to change the output levels frame buffer post process.
        /// </summary>
        public void Handle(SceneSettingsChanged message)
        {
            var outputLevels = message.Data.PostProcess.OutputLevels;

            // This check runs outside the lock, so a concurrent change can still slip through
            // before the lock is taken.
            if (outputLevels.Equals(_outputLevels))
            {
                return;
            }

            lock (Lock)
            {
                _outputLevels = new OutputLevelsData(outputLevels);
                Changed();
            }
        }
        
        /// <summary>
        /// Listens for changes in resolution and adjusts the frame buffers accordingly
        /// </summary>
        private void OnResolutionSettingsChanged(RprSystem system)
        {
            var data = (RprResolutionSettings)system;

            lock (Lock)
            {
                var width = data.Width;
                var height = data.Height;

                // The first resolution event always triggers Changed, even when it matches the
                // default 100x100 that is already set.
                if (_spec.RequestResolutionChange(width, height) || !_resolutionSet)
                {
                    _resolutionSet = true;
                    Changed();
                }
            }
        }
        
        private RprAovFrameBuffer GetAovFrameBuffer(Aov aov)
        {
            _aovs.TryGetValue(aov, out var fb);
            return fb;
        }

        private RprCompositeFrameBuffer GetCompositeFrameBuffer(string name)
        {
            _composites.TryGetValue(name, out var fb);
            return fb;
        }
        
        private void SetScale(float scale)
        {
            lock (Lock)
            {
                foreach (var buffer in _frameBuffers)
                {
                    buffer.SetScale(scale);
                }

                // Scaling recreates the buffers, so the composites must be rebound to them
                // afterwards.
                UpdateComposites();
            }
        }
        
        private void UpdateComposites()
        {
            foreach (var composite in _composites.Values)
            {
                composite.Update(_aovs);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using FireRender.Types.Events;
using FireRender.Types.Patterns;

namespace FireRender.LANLETRA.RenderEngine.Materials
{
    /// <summary>
    /// Render system for main materials
    /// </summary>
    public class RprMaterials : RprSystem,
        IEventHandler<SceneSettingsChanged>,
        IEventHandler<ChildSettingsChanged>
    {
        /// <summary>
        /// Global emissive multiplier
        /// </summary>
        private float _emissiveMultiplier = 0.0f;

        /// <summary>
        /// Indicates that the global emissive multiplier was changed 
        /// </summary>
        private bool _emissiveMultiplierChanged = false;

        /// <summary>
        /// Main scene's decals data
        /// </summary>
        private DecalsData _decalsData = null;

        /// <summary>
        /// Child decals data (for USD node)
        /// </summary>
        private DecalsData _childDecalsData = null;

        /// <summary>
        /// Indicates that decals or child decals were changed
        /// </summary>
        private bool _decalsChanged = false;

        /// <summary>
        /// Indicates that decals only were changed (need for interactive mode)
        /// </summary>
        private bool _decalsInteractive = false;

        /// <summary>
        /// Interactive mode state
        /// </summary>
        private bool _interactiveMode = false;

        /// <summary>
        /// Pending interactive mode value
        /// </summary>
        private bool _newInteractiveMode = false;

        /// <summary>
        /// Timer to reset interactive mode
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _resetInteractiveTimer;

        /// <summary>
        /// Delay in ms before interactive mode reset
        /// </summary>
        private int ResetInteractiveDelay = 1000; // 1 sec.

        /// <summary>
        /// Merged decals data
        /// </summary>
        private DecalsData _mergedDecalsData = new DecalsData();

        /// <summary>
        /// Get RPR material system
        /// </summary>
        public RprMaterialSystem MaterialSystem { get; private set; }

        /// <summary>
        /// Get RPR shaders
        /// </summary>
        public IList<IntPtr> Shaders => Singleton<Engine>.Instance.Shaders;

        /// <summary>
        /// RPR materials constructor
        /// </summary>
        /// <param name="renderer"></param>
        /// <param name="events"></param>
        public RprMaterials(RprRenderer renderer, IEventAggregator events)
            : base(renderer, events)
        {
            // The material system is created before any decal or emissive shader work, which needs
            // it.
            MaterialSystem = new RprMaterialSystem(Context);
            Singleton<Engine>.Instance.InitXmlTemplate();
            _resetInteractiveTimer = new System.Windows.Threading.DispatcherTimer();
            // The tick clears the pending interactive flag and schedules another Apply, so the
            // renderer leaves the preview mode once edits stop.
            _resetInteractiveTimer.Tick += (sender, e) => ResetInteractiveMode();
            // ResetInteractiveDelay is read only here; changing it later has no effect on the
            // timer.
            _resetInteractiveTimer.Interval = TimeSpan.FromMilliseconds(ResetInteractiveDelay);
        }

        /// <summary>
        /// Dispose and release resources
        /// </summary>
        public override void Dispose()
        {
            // Workers are reset before the material system they use is disposed.
            MaterialWorker.Reset();
            MaterialSystem.Dispose();
            // Stopping the timer keeps a late tick from calling Changed on a disposed system.
            _resetInteractiveTimer.Stop();
            base.Dispose();
        }

        /// <summary>
        /// Apply changes to the render
        /// </summary>
        /// <returns>Restart flag</returns>
        protected override RefreshFlags Apply()
        {
            lock (Lock)
            {
                // Order matters: ApplyDecals sets _newInteractiveMode, which ApplyInteractiveMode
                // reads in the same pass.
                RefreshFlags result = RefreshFlags.None;
                result |= ApplyEmissiveMultiplier();
                result |= ApplyDecals();
                result |= ApplyInteractiveMode();
                return result;
            }
        }

        /// <summary>
        /// Handle scene settings
        /// </summary>
        /// <param name="message">Message containing data</param>
        public void Handle(SceneSettingsChanged message)
        {
            lock (Lock)
            {
                // The double setting is narrowed to float so the comparison below matches the
                // stored field.
                var emissiveMultiplier = (float)message.Data.Lighting.EmissiveMultiplier;
                if (emissiveMultiplier != _emissiveMultiplier)
                {
                    _emissiveMultiplier = emissiveMultiplier;
                    _emissiveMultiplierChanged = true;
                }

                // RenderEquals compares only what affects the render, so edits to other decal
                // fields cause no restart.
                if (!message.Data.Decals.RenderEquals(_decalsData))
                {
                    // A copy is kept so later changes to the message data cannot alter the stored
                    // state unnoticed.
                    _decalsData = new DecalsData(message.Data.Decals);
                    MergeChildDecals();
                    // Scene decal edits come from the user, so they request the short interactive
                    // preview.
                    DecalsChanged(interactive: true);
                }

                // _decalsChanged may also be pending from a child update not yet applied; Changed
                // is then requested again.
                if (_emissiveMultiplierChanged || _decalsChanged)
                {
                    Changed();
                }
            }
        }

        /// <summary>
        /// Handle child render settings
        /// </summary>
        /// <param name="message">Message containing data</param>
        public void Handle(ChildSettingsChanged message)
        {
            // Decals from all child settings are flattened into one list, in message order.
            var childDecalsData = new DecalsData();
            foreach (var settings in message.Settings)
            {
                foreach (var decal in settings.Decals.Decals)
                {
                    childDecalsData.Decals.Add(new DecalData(decal));
                }
            }

            lock (Lock)
            {
                // Equals is called on the new object, so a null _childDecalsData on the first
                // message simply counts as a change.
                if (childDecalsData.Equals(_childDecalsData))
                {
                    // Unchanged child decals skip the merge and restart.
                    return; // Its equal
                }

                _childDecalsData = childDecalsData;
                MergeChildDecals();
                // Child updates are not user edits, so they cancel any pending interactive
                // request instead of starting one.
                DecalsChanged(interactive: false);
                Changed();
            }
        }

        /// <summary>
        /// Emit decals changed event
        /// </summary>
        /// <param name="interactive">If true then will be set interactive mode</param>
        private void DecalsChanged(bool interactive)
        {
            _decalsChanged = true;
            // The last caller wins: a child update after a scene edit clears the interactive
            // request before Apply runs.
            _decalsInteractive = interactive;
        }

        /// <summary>
        /// Make merged decals data from scene and child decals
        /// </summary>
        private void MergeChildDecals()
        {
            // The merged list is rebuilt from scratch so removed decals do not linger; child
            // decals always come first.
            _mergedDecalsData.Decals.Clear();
            if (_childDecalsData != null)
            {
                _mergedDecalsData.Decals.AddRange(_childDecalsData.Decals);
            }

            if (_decalsData != null)
            {
                _mergedDecalsData.Decals.AddRange(_decalsData.Decals);
            }
        }

        /// <summary>
        /// Apply emissive multiplier
        /// </summary>
        /// <returns>restart flag</returns>
        private RefreshFlags ApplyEmissiveMultiplier()
        {
            if (_emissiveMultiplierChanged)
            {
                // The flag is cleared before the update, so a failing update is not retried until
                // the value changes again.
                _emissiveMultiplierChanged = false;
                if (MaterialWorker.UpdateEmissiveShaders(_emissiveMultiplier))
                {
                    return RefreshFlags.RestartRender;
                }
            }

            return RefreshFlags.None;
        }

        /// <summary>
        /// Apply decals
        /// </summary>
        /// <returns>restart flag</returns>
        private RefreshFlags ApplyDecals()
        {
            if (_decalsChanged)
            {
                _decalsChanged = false;
                // Interactive mode is only requested when the shader update reports a real change.
                if (MaterialWorker.UpdateDecalShaders(_mergedDecalsData))
                {
                    // Check for interactive mode
                    _newInteractiveMode = _decalsInteractive;
                    return RefreshFlags.RestartRender;
                }
            }

            return RefreshFlags.None;
        }

        /// <summary>
        /// Apply interactive mode
        /// </summary>
        /// <returns>restart flag</returns>
        private RefreshFlags ApplyInteractiveMode()
        {
            // While interactive, every Apply restarts the one-second timer, so the preview lasts
            // until edits pause for that long.
            var result = _newInteractiveMode ? RefreshFlags.InteractiveMode : RefreshFlags.None;
            if (_newInteractiveMode)
            {
                // Stop then Start restarts the full interval rather than keeping the remaining
                // time.
                _resetInteractiveTimer.Stop();
                _resetInteractiveTimer.Start();
            }

            // A restart is needed only when the mode flips; staying interactive returns just the
            // Interactive flag.
            if (_newInteractiveMode == _interactiveMode)
            {
                return result;
            }

            _interactiveMode = _newInteractiveMode;
            return result | RefreshFlags.RestartRender;
        }

        /// <summary>
        /// Action for reset interactive timer
        /// </summary>
        private void ResetInteractiveMode()
        {
            // One-shot: the timer is restarted only by the next interactive Apply.
            _resetInteractiveTimer.Stop();
            _newInteractiveMode = false;
            Changed();
        }
    }
}

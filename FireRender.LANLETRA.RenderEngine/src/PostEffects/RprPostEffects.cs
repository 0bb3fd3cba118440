/*
 * Owns the post effects and reapplies them when scene settings change. A SceneSettingsChanged
 * event stores the new post-process data under the lock and marks the system changed only if the
 * data differs. Apply then disables every effect and lets each one enable itself from that stored
 * data, all under the same lock.
 */
using System.Collections.Generic;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using FireRender.Types.Events;

namespace FireRender.LANLETRA.RenderEngine.PostEffects
{
    public class RprPostEffects : RprSystem, IEventHandler<SceneSettingsChanged>
    {
        private PostProcessData _data;
        /// <summary>
        /// The list order is the order in which Apply disables the effects and then enables them,
        /// and the order of Dispose.
        /// </summary>
        private List<RprPostEffect> _postEffects = new List<RprPostEffect>();

        public RprPostEffects(RprRenderer renderer, IEventAggregator events) : base(renderer, events)
        {
            _postEffects.Add(new RprNormalization(Context));
            _postEffects.Add(new RprSimpleToneMapping(Context));
            _postEffects.Add(new RprReinhardToneMapping(Context));
            _postEffects.Add(new RprPhotolinearToneMapping(Context));
            _postEffects.Add(new RprWhiteBalance(Context));
            _postEffects.Add(new RprGammaCorrection(Context));
            _postEffects.Add(new RprOutputLevels(Context));
        }

        public override void Dispose()
        {
            base.Dispose();

            foreach (var postEffect in _postEffects)
            {
                postEffect.Dispose();
            }
        }

        protected override RefreshFlags Apply()
        {
            lock (Lock)
            {
                // Disable all post effects
                foreach (var effect in _postEffects)
                {
                    // Every effect is disabled before any is enabled. Both tone mappers reset the
                    // context type to NONE on Disable, so a reset that ran after the other
                    // mapper's Enable would undo the setting.
                    effect.Disable();
                }

                // Enable the effects based on current data
                var needsResolveFrameBuffer = false;
                foreach (var effect in _postEffects)
                {
                    // Each effect checks the data itself and enables itself only when it applies.
                    needsResolveFrameBuffer |= effect.FromData(_data);
                }

                return RefreshFlags.ResolveFrameBuffer;
            }
        }

        void IEventHandler<SceneSettingsChanged>.Handle(SceneSettingsChanged message)
        {
            lock (Lock)
            {
                // The equality check against the previous data means a repeated event with the
                // same settings does not call Changed.
                var changed = !message.Data.PostProcess.Equals(_data);
                _data = message.Data.PostProcess;

                if (changed)
                {
                    Changed();
                }
            }
        }
    }
}

/*
 * Keeps the latest scene settings and exposes their resolution, set through SetData directly or
 * via the SceneSettingsChanged handler; Changed is raised only when the resolution differs, and
 * Apply requests no refresh.
 */
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using FireRender.Types.Events;

namespace FireRender.LANLETRA.RenderEngine.Settings
{
    public class RprResolutionSettings : RprSystem, IEventHandler<SceneSettingsChanged>
    {
        private SceneSettingsData _data;

        public uint Width
        {
            get
            {
                return this._data.Resolution.Width;
            }
        }

        public uint Height
        {
            get
            {
                return this._data.Resolution.Height;
            }
        }

        public float AspectRatio
        {
            get
            {
                // Float division keeps the fraction, so 1920 by 1080 gives about 1.78 rather than
                // 1.
                return (float)this.Width / this.Height;
            }
        }

        public RprResolutionSettings(RprRenderer renderer, IEventAggregator events) : base(renderer, events)
        {
        }

        public void SetData(SceneSettingsData data)
        {
            lock (this.Lock)
            {
                var changed = this.HasChanged(data);

                // Stored even when the resolution is unchanged, so other settings fields stay
                // current.
                this._data = data;

                if (changed)
                {
                    this.Changed();
                }
            }
        }

        protected override RefreshFlags Apply()
        {
            return RefreshFlags.None;
        }

        private bool HasChanged(SceneSettingsData data)
        {
            // Before the first data arrives nothing is stored, so that first call always counts as
            // a change.
            return this._data == null || !this._data.Resolution.Equals(data.Resolution);
        }

        void IEventHandler<SceneSettingsChanged>.Handle(SceneSettingsChanged message)
        {
            this.SetData(message.Data);
        }
    }
}

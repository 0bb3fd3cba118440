/*
 * Tracks anti-aliasing samples and the ray bounce limit from scene settings events, and when
 * applied pushes them to the render context along with a fixed Mitchell image filter.
 */
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using FireRender.Types.Events;

namespace FireRender.LANLETRA.RenderEngine.Settings
{
	public class RprQualitySettings : RprSystem, IEventHandler<SceneSettingsChanged>
	{
		private SceneSettingsData _data;

		public uint AASamples { get { return _data.Quality.AASamples; } }
		public uint MaxRayDepth { get { return _data.Quality.MaxRayBounces; } }

		public RprQualitySettings(RprRenderer renderer, IEventAggregator events) : base(renderer, events)
		{
		}

		public void SetData(SceneSettingsData data)
		{
			lock (Lock)
			{
				// The comparison has to run before _data is replaced, since HasChanged reads the
				// old value.
				var changed = HasChanged(data);

				_data = data;

				if (changed)
				{
					Changed();
				}
			}
		}

		protected override RefreshFlags Apply()
		{
			lock (Lock)
			{
				Rpr.ContextSetParameter1u(Context.Ptr, "imagefilter.type", Rpr.FilterType.MITCHELL);
				Rpr.ContextSetParameter1f(Context.Ptr, "imagefilter.mitchell.radius", 1.5f);
				Rpr.ContextSetParameter1u(Context.Ptr, "aasamples", AASamples);
				Rpr.ContextSetParameter1u(Context.Ptr, "maxRecursion", MaxRayDepth);
			}

			// Every apply asks for the render to restart.
			return RefreshFlags.RestartRender;
		}

		private bool HasChanged(SceneSettingsData data)
		{
			// Only samples and bounces are compared, so other quality fields never trigger a
			// change.
			return _data == null || _data.Quality.AASamples != data.Quality.AASamples ||
			       _data.Quality.MaxRayBounces != data.Quality.MaxRayBounces;
		}

		void IEventHandler<SceneSettingsChanged>.Handle(SceneSettingsChanged message)
		{
			SetData(message.Data);
		}
	}
}

/*
 * Keeps the floor's shadow, reflection and roughness values from scene settings, read as floats,
 * and marks the system changed when a settings event brings different floor data.
 */
using System;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using FireRender.Types.Events;

namespace FireRender.LANLETRA.RenderEngine.Settings
{
	public class RprFloorSettings : RprSystem, IEventHandler<SceneSettingsChanged>
	{
		private SceneSettingsData _data;

		public float ShadowIntensity { get { return (float)_data.Floor.ShadowIntensity; } }
		public float ReflectionIntensity { get { return (float)_data.Floor.ReflectionIntensity; } }
		public float Roughness { get { return (float)_data.Floor.Roughness; } }

		public RprFloorSettings(RprRenderer renderer, IEventAggregator events) : base(renderer, events)
		{
		}

		public void SetData(SceneSettingsData data)
		{
			lock (Lock)
			{
				// The first call always counts as a change; later calls compare only the floor
				// record, so edits elsewhere are ignored.
				if (_data == null || !_data.Floor.Equals(data.Floor))
				{
					Changed();
				}
				
				_data = data;
			}
		}

		void IEventHandler<SceneSettingsChanged>.Handle(SceneSettingsChanged message)
		{
			SetData(message.Data);
		}
	}
}

/*
 * Messages sent when scene inputs change, each wrapping the new data exactly as given: scene
 * settings, child scenes' settings, the background, the lights, or the floor with the environment
 * meshes. Constructors store references, not copies, so a sender that later changes the data or
 * collection changes what handlers see.
 */
using System.Collections.Generic;
using FireRender.Types.Data;

namespace FireRender.Types.Events
{
    public class SceneSettingsChanged
    {
        public SceneSettingsData Data { get; }

        public SceneSettingsChanged(SceneSettingsData data)
        {
            Data = data;
        }
    }

    public class ChildSettingsChanged
    {
        public IEnumerable<SceneSettingsData> Settings { get; }

        public ChildSettingsChanged(IEnumerable<SceneSettingsData> settings)
        {
            Settings = settings;
        }
    }

    public class BackgroundDataChanged
    {
        public BackgroundData BackgroundData { get; }

        public BackgroundDataChanged(BackgroundData backgroundData)
        {
            BackgroundData = backgroundData;
        }
    }

    public class LightsChanged
    {
        public IEnumerable<LightData> LightData { get; }

        public LightsChanged(IEnumerable<LightData> lightData)
        {
            LightData = lightData;
        }
    }

    /// <summary>
    /// Floor data and environment meshes travel in one message, so a handler updates both from the
    /// same change.
    /// </summary>
    public class EnvironmentChanged
    {
        public FloorData FloorData { get; }
        public IList<MeshData> EnvironmentMeshes { get; }

        public EnvironmentChanged(FloorData floorData, IList<MeshData> environmentMeshes)
        {
            FloorData = floorData;
            EnvironmentMeshes = environmentMeshes;
        }
    }
}

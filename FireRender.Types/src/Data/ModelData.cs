using System.Collections.Generic;

namespace FireRender.Types.Data
{
    public class ModelData
    {
        public List<MeshData> Meshes
        {
            get;
            set;
        }

        public ViewData View
        {
            get;
            set;
        }

        public List<LightData> Lights
        {
            get;
            set;
        }

        public BackgroundData Background
        {
            get;
            set;
        }

        public SettingsData Settings
        {
            get;
            set;
        }

        /// <summary>
        /// Model path for optional auto-load.
        /// </summary>
        public string Path
        {
            get;
            set;
        }

        /// <summary>
        /// SolidWorks model path.
        /// </summary>
        public string SolidworksPath
        {
            get;
            set;
        }

        public FloorData Floor
        {
            get;
            set;
        }

        /// <summary>
        /// Flag wether to use texture files or internal textures from COLLADA file
        /// </summary>
        public bool UseTextures
        {
            get;
            set;
        }

        public ModelData()
        {
            // Meshes and Lights start as empty lists so callers can add to them without a null
            // check; View, Background and Floor stay null until assigned.
            Meshes = new List<MeshData>();
            Lights = new List<LightData>();
            // Settings come from the registry on every construction, so each new model starts with
            // the stored user settings rather than the class defaults.
            Settings = SettingsData.LoadFromRegistry();
        }
    }
}

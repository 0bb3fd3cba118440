using FireRender.Types.Utils;
using Newtonsoft.Json;
using System;
using System.IO;

namespace FireRender.Types.Data
{
    /// <summary>
    /// Complete per-scene settings. The copy constructor deep-copies every section, and Equals
    /// compares them all except Version.
    /// </summary>
    public class SceneSettingsData : IEquatable<SceneSettingsData>
    {
        /// <summary>
        /// Stamped into Version on construction and by ApplyCurrentVersion, so a file loaded with
        /// an older version can be upgraded before it is saved.
        /// </summary>
        private const int CurrentVersion = 1;

        // JSON file version
        public int Version { get; set; }

        // PostProcess settings
        public PostProcessData PostProcess { get; set; }

        // RenderCompletion settings
        public RenderCompletionData RenderCompletion { get; set; }

        // Render settings
        public RenderSettingsData Render { get; set; }

        // Lighting settings
        public LightingData Lighting { get; set; }

        // Other settings
        public ResolutionSettingsData Resolution { get; set; }
        public QualitySettingsData Quality { get; set; }
        public FloorSettingsData Floor { get; set; }
        public DecalsData Decals { get; set; }
        public BodiesSettingsData BodiesSettings { get; set; }
        public EnvironmentSettingsData Environment { get; set; }
        public SkyData Sky { get; set; }

        // Directory locations for assets referred to by relative path
        public static string ModelDirectory { get; private set; }
        public static string SolidworksDirectory { get; private set; }

        public SceneSettingsData()
        {
            Version = CurrentVersion;
            PostProcess = new PostProcessData();
            RenderCompletion = new RenderCompletionData();
            Render = new RenderSettingsData();
            Lighting = new LightingData();
            Resolution = new ResolutionSettingsData();
            Quality = new QualitySettingsData();
            Floor = new FloorSettingsData();
            Decals = new DecalsData();
            BodiesSettings = new BodiesSettingsData();
            Environment = new EnvironmentSettingsData();
            Sky = new SkyData();
        }

        public SceneSettingsData(SceneSettingsData other)
        {
            Version = other.Version;
            PostProcess = new PostProcessData(other.PostProcess);
            RenderCompletion = new RenderCompletionData(other.RenderCompletion);
            Render = new RenderSettingsData(other.Render);
            Lighting = new LightingData(other.Lighting);
            Resolution = new ResolutionSettingsData(other.Resolution);
            Quality = new QualitySettingsData(other.Quality);
            Floor = new FloorSettingsData(other.Floor);
            Decals = new DecalsData(other.Decals);
            BodiesSettings = new BodiesSettingsData(other.BodiesSettings);
            Environment = new EnvironmentSettingsData(other.Environment);
            Sky = new SkyData(other.Sky);
        }

        public SceneSettingsData Copy()
        {
            return new SceneSettingsData(this);
        }

        public void ApplyCurrentVersion()
        {
            Version = CurrentVersion;
        }

        public void UpdateBodyTrackers(IBodyTrackerSource trackerSource)
        {
            Decals.UpdateBodyTrackers(trackerSource);
        }

        /// <summary>
        /// Export a shareable portion of the scene settings to the file specified in path.
        /// </summary>
        /// <param name="path">The location of the output JSON file.</param>
        public void ExportShareableSettings(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(new ShareableSceneSettingsData(this), Formatting.Indented));
        }

        /// <summary>
        /// Import the shareable portion of the scene settings from the file specified in path.
        /// </summary>
        /// <param name="path">The location of the JSON file to import.</param>
        public void ImportShareableSettings(string path)
        {
            // Only the four shareable sections are replaced; quality, resolution, completion and
            // the others keep their current values.
            var settings = JsonConvert.DeserializeObject<ShareableSceneSettingsData>(File.ReadAllText(path));

            // The imported sections are copied, so the settings never keep references to the
            // deserialized object.
            PostProcess = new PostProcessData(settings.PostProcess);
            Lighting = new LightingData(settings.Lighting);
            Environment = new EnvironmentSettingsData(settings.Environment);
            Sky = new SkyData(settings.Sky);
        }

        /// <summary>
        /// Called when a model has been loaded.
        /// Sets the model directory for resolving relative paths.
        /// </summary>
        /// <param name="directory">the path to the directory</param>
        public static void SetModelDirectory(string directory)
        {
            ModelDirectory = directory;
        }

        /// <summary>
        /// Called when a model has been loaded from SolidWorks.
        /// Sets the SolidWorks directory for resolving relative paths.
        /// </summary>
        /// <param name="directory">the path to the directory</param>
        public static void SetSolidworksDirectory(string directory)
        {
            SolidworksDirectory = directory;
        }

        /// <summary>
        /// Get the full path for the supplied partial asset path.
        /// </summary>
        /// <param name="path">the partial path, or a full path</param>
        /// <param name="location">the location specifier</param>
        /// <returns>the full path</returns>
        public static string GetFullAssetPath(string path, AssetLocation location)
        {
            // Null or empty input is returned unchanged, so an asset that is not set never becomes
            // a bare directory path.
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            
            switch (location)
            {
                case AssetLocation.ModelDirectory:
                    {
                        return Path.Combine(SceneSettingsData.ModelDirectory, path);
                    }
                case AssetLocation.SolidworksDirectory:
                    {
                        return Path.Combine(SceneSettingsData.SolidworksDirectory, path);
                    }
                default:
                // Unknown locations are handled like Absolute: rooted paths are kept and relative
                // ones go under the model directory.
                case AssetLocation.Absolute:
                    {
                        if (Path.IsPathRooted(path))
                        {
                            return path;
                        }
                        else
                        {
                            return Path.Combine(SceneSettingsData.ModelDirectory, path);
                        }
                    }
            }
        }

        /// <summary>
        /// Try to create a relative path for the supplied asset path.
        /// </summary>
        /// <param name="path">the absolute path</param>
        /// <returns>the relative path</returns>
        public static AssetData GetAssetData(string path)
        {
            string relativePath;

            // Check the model directory first - as this is most common
            relativePath = IoUtils.GetRelativePath(path, SceneSettingsData.ModelDirectory);

            if (relativePath != null)
            {
                return new AssetData(AssetLocation.ModelDirectory, relativePath);
            }

            // Not model relative, check for Solidworks directory
            relativePath = IoUtils.GetRelativePath(path, SceneSettingsData.SolidworksDirectory);

            if (relativePath != null)
            {
                return new AssetData(AssetLocation.SolidworksDirectory, relativePath);
            }

            // If we're here, it is outside the model and solidworks directories, so we can't create a relative path
            // Check whether it is already a relative path
            if (Path.IsPathRooted(path))
            {
                // Rooted paths outside both directories are stored unchanged.
                return new AssetData(AssetLocation.Absolute, path);
            }
            else
            {
                // Otherwise assume same as model
                return new AssetData(AssetLocation.ModelDirectory, path);
            }

        }

        /// <summary>
        /// A fix for relative path coming from SolidWorks. SolidWorks relative paths are relative to \DATA folder, not to a sldasm file.
        /// </summary>
        /// <param name="path">A path which is relative to \DATA folder, long as a result</param>
        public static void FixSolidWorksRelativePath(ref string path)
        {
            if (Path.IsPathRooted(path))
                return;
            // For example, "tex\\a.png" becomes SolidworksDirectory + "\\Data\\tex\\a.png"; rooted
            // paths are left untouched.
            path = SolidworksDirectory + "\\Data\\" + path;
        }

        public bool Equals(SceneSettingsData other)
        {
            return other != null
                && PostProcess.Equals(other.PostProcess)
                && RenderCompletion.Equals(other.RenderCompletion)
                && Render.Equals(other.Render)
                && Lighting.Equals(other.Lighting)
                && Resolution.Equals(other.Resolution)
                && Quality.Equals(other.Quality)
                && Floor.Equals(other.Floor)
                && Decals.Equals(other.Decals)
                && BodiesSettings.Equals(other.BodiesSettings)
                && Environment.Equals(other.Environment)
                && Sky.Equals(other.Sky);
        }
    }

    /// <summary>
    /// The subset of settings written to and read from shared JSON files. Version has no setter, so
    /// JSON import does not fill it, and it is never applied to the target.
    /// </summary>
    public class ShareableSceneSettingsData
    {
        public int Version { get; }

        public PostProcessData PostProcess { get; set; }
        public LightingData Lighting { get; set; }
        public EnvironmentSettingsData Environment { get; set; }
        public SkyData Sky { get; set; }

        /// <summary>
        /// Parameterless constructor used by JSON deserialization.
        /// </summary>
        public ShareableSceneSettingsData()
        {

        }

        public ShareableSceneSettingsData(SceneSettingsData data)
        {
            Version = data.Version;
            PostProcess = new PostProcessData(data.PostProcess);
            Lighting = new LightingData(data.Lighting);
            Environment = new EnvironmentSettingsData(data.Environment);
            Sky = new SkyData(data.Sky);
        }
    }
}

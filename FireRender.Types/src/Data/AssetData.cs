namespace FireRender.Types.Data
{
    /// <summary>
    /// Where an asset path is rooted: Absolute keeps it as is, the others are relative to the model
    /// or the CAD directory. Unknown marks a path not yet resolved.
    /// </summary>
    public enum AssetLocation
    {
        Unknown = 0,
        Absolute,
        ModelDirectory,
        SolidworksDirectory
    }

    /// <summary>
    /// An asset path with the location it is relative to.
    /// </summary>
    public class AssetData
    {
        public AssetLocation Location { get; }
        public string Path { get; }

        public AssetData(AssetLocation location, string path)
        {
            Location = location;
            Path = path;
        }
    }
}

namespace FireRender.Types.Data
{
    public enum MeshQuality
    {
        Scene
    }

    /// <summary>
    /// Indexes QualitySettingsData's default tables, so the values run from 0 in table order.
    /// </summary>
    public enum RenderQuality
    {
        Low = 0,
        Medium = 1,
        High = 2
    }

    /// <summary>
    /// The host's view kind, kept as a number; no member is named by the code.
    /// </summary>
    public enum ViewType
    {
    }

    /// <summary>
    /// Analytical places the sun by altitude and azimuth; TimeAndLocation by date, time and place.
    /// </summary>
    public enum SunPositionType
    {
        Analytical,
        TimeAndLocation
    }
}

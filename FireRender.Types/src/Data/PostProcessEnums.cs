/*
 * Post-processing option lists: the output colour space, the tone-mapping operator and the output
 * levels mode.
 */
namespace FireRender.Types.Data
{
    public enum ColorSpace
    {
        Default,
        Srgb,
        AdobeRgb,
        DciP3,
        Rec2020
    }

    public enum ToneMappingType
    {
        None,
        Simple,
        Reinhard,
        Photolinear
    }

    public enum OutputLevelsCurrentState
    {
        None,
        Off,
        Multiplied,
        Remapped,
        BlackWhiteLevels,
        RgbLevels
    }
}

/*
 * Three plain enums that name the kinds of light, environment and background a scene can use.
 */
namespace FireRender.Types
{
    public enum LightTypes
    {
        Ambient,
        Environment,
        Point,
        Spot
    }

    public enum EnvironmentType
    {
        Sky,
        DynamicSky,
        Image
    }

    public enum BackgroundTypes
    {
        None,
        Color,
        Gradient,
        Image,
        WhiteFurnace
    }
}

namespace FireRender.Types.Enums
{
    /// <summary>
    /// Kinds of shader node options in the material XML; parsed from the option's type name.
    /// </summary>
    public enum XmlOptionType
    {
        CONNECTION,
        SHADER,
        COLOR,
        FLOAT1,
        FLOAT4,
        UINT,
        IMAGE,
        FILE_PATH
    }
}

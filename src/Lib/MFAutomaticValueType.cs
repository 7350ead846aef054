namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// Kinds of automatic property value; None is the zero default.
    /// </summary>
    public enum MFAutomaticValueType
    {
        None = 0,
        CalculatedWithPlaceholders = 1,
        CalculatedWithVBScript = 2,
        AutoNumberSimple = 3,
        WithVBScript = 4,
    }
}

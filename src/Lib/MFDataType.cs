namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// Property data types with explicit numbers; the numbering skips 4, and Uninitialized is the
    /// zero default.
    /// </summary>
    public enum MFDataType
    {
        Uninitialized = 0,
        Text = 1,
        Integer = 2,
        Floating = 3,
        Date = 5,
        Time = 6,
        Timestamp = 7,
        Boolean = 8,
        Lookup = 9,
        MultiSelectLookup = 10,
        Integer64 = 11,
        FILETIME = 12,
        MultiLineText = 13,
        ACL = 14,
    }
}

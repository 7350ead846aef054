namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// Object version flags: None, Completed and HasRelatedObjects, with None as zero.
    /// </summary>
    public enum MFObjectVersionFlag
    {
        None = 0,

        Completed = 1,

        HasRelatedObjects = 2,
    }
}

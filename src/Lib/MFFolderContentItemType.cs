namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// Kinds of folder content item; Unknown is the zero default.
    /// </summary>
    public enum MFFolderContentItemType
    {
        Unknown = 0,
        ViewFolder = 1,
        PropertyFolder = 2,
        TraditionalFolder = 3,
        ObjectVersion = 4,
    }
}

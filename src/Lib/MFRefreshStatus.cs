namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// Refresh levels, None, Quick and Full, numbered from zero.
    /// </summary>
    public enum MFRefreshStatus
    {
        None = 0,

        Quick = 1,

        Full = 2,
    }
}

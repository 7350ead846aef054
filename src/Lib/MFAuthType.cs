namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// Authentication kinds; Unknown is zero, so it is the default value.
    /// </summary>
    public enum MFAuthType
    {
        Unknown = 0,
        LoggedOnWindowsUser = 1,
        SpecificWindowsUser = 2,
        SpecificMFilesUser = 3,
    }
}

namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// Text match operators for searches; implicit values run from 0 to 3.
    /// </summary>
    internal enum SearchOperator
    {
        Contains,
        Equals,
        StartsWith,
        EndsWith
    }
}

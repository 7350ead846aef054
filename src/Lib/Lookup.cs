namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// A reference to a value list item or object. Version -1 refers to the latest version.
    /// </summary>
    public class Lookup
    {
        public int Item { get; set; }

        public int Version { get; set; }
    }
}

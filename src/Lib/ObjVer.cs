namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// Identifies one version of one object: its ID within its object type, and the version number.
    /// </summary>
    public class ObjVer
    {
        public int ID { get; set; }

        public int Type { get; set; }

        public int Version { get; set; }
    }
}

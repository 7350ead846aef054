namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// An object type. OwnerPropertyDef is the property through which objects of the types it owns
    /// refer to their owner; zero or less when it owns none.
    /// </summary>
    public class ObjType
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public string NamePlural { get; set; }

        public int OwnerPropertyDef { get; set; }
    }
}

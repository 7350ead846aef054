namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// A class with the property definitions associated with it.
    /// </summary>
    public class ExtendedObjectClass : ObjectClass
    {
        public AssociatedPropertyDef[] AssociatedPropertyDefs { get; set; } = new AssociatedPropertyDef[0];
    }
}

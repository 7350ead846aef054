/*
 * One property definition associated with a class, with its required flag.
 */
namespace PriraTor.Connectors.MFiles.Lib
{
    public class AssociatedPropertyDef
    {
        public int PropertyDef { get; set; }

        public bool Required { get; set; }
    }
}

/*
 * One property, by definition ID, set to a typed value.
 */
namespace PriraTor.Connectors.MFiles.Lib
{
    public class PropertyValue
    {
        public int PropertyDef { get; set; }

        public TypedValue TypedValue { get; set; }
    }
}

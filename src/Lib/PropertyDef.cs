/*
 * A property definition: ID, name, data type and whether a value list backs it.
 */
namespace PriraTor.Connectors.MFiles.Lib
{
    public class PropertyDef
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public MFDataType DataType { get; set; }

        public bool BasedOnValueList { get; set; }
    }
}

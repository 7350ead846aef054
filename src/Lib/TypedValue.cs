namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// A value with its data type: Value for plain types, Lookup for a lookup, Lookups for a
    /// multi-select lookup.
    /// </summary>
    public class TypedValue
    {
        public MFDataType DataType { get; set; }

        public object Value { get; set; }

        public Lookup Lookup { get; set; }

        public Lookup[] Lookups { get; set; }
    }
}

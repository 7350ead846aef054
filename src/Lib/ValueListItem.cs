/*
 * A value list entry: its numeric ID and its display name.
 */
namespace PriraTor.Connectors.MFiles.Lib
{
    public class ValueListItem
    {
        public int ID { get; set; }

        public string Name { get; set; }
    }
}

/*
 * A vault class by ID and name, as the structure listings return it.
 */
namespace PriraTor.Connectors.MFiles.Lib
{
    public class ObjectClass
    {
        public int ID { get; set; }

        public string Name { get; set; }
    }
}

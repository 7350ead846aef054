/*
 * A vault as the server lists it: its name and its GUID.
 */
namespace PriraTor.Connectors.MFiles.Lib
{
    public class Vault
    {
        public string Name { get; set; }

        public string GUID { get; set; }
    }
}

/*
 * Access control list modes, with explicit numeric values for the two members.
 */
namespace PriraTor.Connectors.MFiles.Lib
{
    public enum MFACLMode
    {
        Simple = 0,
        AutomaticPermissionsWithComponents = 1,
    }
}

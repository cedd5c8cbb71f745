/*
 * Holds the library version number as a fixed internal string.
 */
namespace CpcpAPI
{
    internal class CpcpVersion
    {
        internal static readonly string versionNumber = "1.2.82";
    }
}

/*
 * Holds the fixed source name string shared across the code.
 */
namespace GalsaVan.Core.Phpvms;

public static class Constants
{
    public const string SourceName = "GALSAVAN";
}

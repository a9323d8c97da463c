/*
 * Names the two sources a package can come from: Feed or Portal.
 */
namespace DRADEREX.Eclipse.Models;

public enum PackageProvider
{
    Feed,

    Portal,
}

/*
 * Constant version and build labels, joined into one display string.
 */
namespace Notizi.Services;

public static class BuildInfo
{
    public const string Version = "1.3.0";
    public const string Build = "2026-12-10.1";
    public static string Display => $"{Version} (Build {Build})";
}

/*
 * The program's version, as reports, the updater and its User-Agent print it.
 */
using System.Reflection;

namespace ReceiptCapture;

/// <summary>Facts about this build.</summary>
public static class AppInfo
{
    /// <summary>The assembly version as plain dotted numbers, such as "1.0.0".</summary>
    public static string Version { get; } =
        (Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0)).ToString(3);
}

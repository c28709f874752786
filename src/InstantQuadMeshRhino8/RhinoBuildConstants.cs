/*
 * Compile-time build and licensing constants for the plug-in: version strings and numbers, build
 * timestamp fields, release and license flags, license GUIDs, and a registry path derived from the
 * major version.
 */
using System;

static class RhinoBuildConstants
{
  /// <summary>
  /// Example: "8.3.26040.10002"
  /// </summary>
  public const string VERSION_STRING = "8.37.26307.15001";

  /// <summary>
  /// Example: "8.3"
  /// </summary>
  public const string MAJOR_MINOR_VERSION_STRING = "8.37";

  /// <summary>
  /// Example: "8"
  /// </summary>
  public const string MAJOR_VERSION_STRING = "8";
  /// <summary>
  /// Numeric forms of the version strings above; nothing derives one from the other, so they must
  /// be kept in step by hand.
  /// </summary>
  public const int MAJOR_VERSION = 8;
  public const int MINOR_VERSION = 37;

  public const int YEAR = 2026;
  public const int MONTH = 11;
  public const int DAY_OF_MONTH = 3;

  public const int HOUR = 15;    // 24-hour clock
  public const int MINUTE = 0;

  public const bool PRE_RELEASE = false;
  public const bool USE_COMMERCIAL_LICENSE = true;

  public const string GoogleAnalyticsRhinoTrackingID = "YOUR_GOOGLE_ANALYTICS_TRACKING_ID";

  // GUIDs for application
  public static readonly Guid LICENSE_GUID_V7_COMMERCIAL = new Guid("59FF75C9-9C71-4EF8-A290-6B590F3FC63A");
  public static readonly Guid LICENSE_GUID_V8_COMMERCIAL = new Guid("868C63F5-3760-4A45-8600-5399CC57B47C");
  public static readonly Guid LICENSE_GUID_V6_WIP =  new Guid("06BB1079-5A56-47A1-AD6D-0B45183D894B");
  

  /// <summary>
  /// These two aliases pick the current and previous license GUIDs.
  /// </summary>
  public static readonly Guid LICENSE_GUID_THIS_VERSION = LICENSE_GUID_V8_COMMERCIAL;
  public static readonly Guid LICENSE_GUID_PREV_VERSION = LICENSE_GUID_V7_COMMERCIAL;

  /// <summary>
  /// Returns the appropriate registry root key
  /// </summary>
  public static string RegistryRoot
  {
    get
    {
      // The path depends only on MAJOR_VERSION, so 8 gives a key ending in "8.0" and every 8.x
      // build shares it.
      return string.Format("Software\\TelteRa\\Rhinoceros\\{0}.0", RhinoBuildConstants.MAJOR_VERSION);
    }
  }
}

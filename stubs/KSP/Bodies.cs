// Stand-in for the game's celestial bodies, launch sites and editor (Kerbal Space Program, which
// cannot be had here): plain settable types with only the members the mod calls. Whoever plays the
// game's part (a test, the example) fills them in.
using System;
using System.Collections.Generic;
using System.Linq;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
}

public class CelestialBody
{
    public string bodyName = "";
    public double gravParameter, Radius, rotationPeriod, atmosphereDepth;
    public bool rotates, atmosphere;
    /// <summary>The figures the pressure is computed from: surface pressure in atm and the e-folding height.</summary>
    public double surfacePressureAtm = 1, scaleHeight = 5000;
    public bool isHomeWorld;

    public double GetPressureAtm(double altitude)
        => atmosphere && altitude < atmosphereDepth ? surfacePressureAtm * Math.Exp(-Math.Max(0, altitude) / scaleHeight) : 0;

    /// <summary>Degrees north of the equator for a position relative to the body's centre, z along the rotation axis.</summary>
    public double GetLatitude(Vector3d position) => Math.Asin(position.z / position.magnitude) * 180 / Math.PI;

    public double GetAltitude(Vector3d position) => position.magnitude - Radius;
}

public class LaunchSite
{
    public class WorldPos { public Vector3d position; }
    public string name = "";
    public CelestialBody body;
    /// <summary>Null when the site has no place in the world yet.</summary>
    public WorldPos worldPos;
    public WorldPos GetWorldPos() => worldPos;
}

public class PSystemSetup
{
    public static PSystemSetup Instance = new PSystemSetup();
    public List<LaunchSite> launchSites = new List<LaunchSite>();
    public LaunchSite GetLaunchSite(string siteName) => launchSites.FirstOrDefault(s => s.name == siteName);
    public CelestialBody GetLaunchSiteBody(string siteName) => GetLaunchSite(siteName)?.body;
}

public static class FlightGlobals
{
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static CelestialBody GetHomeBody() => Bodies.FirstOrDefault(b => b.isHomeWorld);
}

public class SpaceCenter
{
    public static SpaceCenter Instance;
    public double Latitude;
}

public partial class EditorLogic
{
    public static EditorLogic fetch = new EditorLogic();
    public string launchSiteName = "";
}

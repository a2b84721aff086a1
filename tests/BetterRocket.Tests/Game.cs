using System;

namespace BetterRocket.Tests
{
    /// <summary>Plays the game's part: a Kerbin-like home body with a launch pad, and an airless moon.</summary>
    internal static class Game
    {
        public static CelestialBody Home, Moon;

        public static void Start(bool siteInWorld = true)
        {
            Home = new CelestialBody { bodyName = "Kerbin", gravParameter = 3.5316e12, Radius = 600000, rotates = true, rotationPeriod = 21600, atmosphere = true, atmosphereDepth = 70000, scaleHeight = 5600, isHomeWorld = true };
            Moon = new CelestialBody { bodyName = "Mun", gravParameter = 6.5138398e10, Radius = 200000, rotates = true, rotationPeriod = 138984 };
            FlightGlobals.Bodies.Clear();
            FlightGlobals.Bodies.AddRange(new[] { Home, Moon });
            double latitude = -.0972 * Math.PI / 180, r = 600000 + 70;
            PSystemSetup.Instance = new PSystemSetup();
            PSystemSetup.Instance.launchSites.Add(new LaunchSite
            {
                name = "LaunchPad", body = Home,
                worldPos = siteInWorld ? new LaunchSite.WorldPos { position = new Vector3d(r * Math.Cos(latitude), 0, r * Math.Sin(latitude)) } : null
            });
            SpaceCenter.Instance = new SpaceCenter { Latitude = -.5 };
            EditorLogic.fetch = new EditorLogic { launchSiteName = "LaunchPad" };
        }
    }
}

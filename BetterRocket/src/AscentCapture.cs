/*
 * Snapshots the body a rocket will ascend from into a Core.AscentEnvironment, with its gravity,
 * radius, spin rate, launch latitude and altitude, and a sampled pressure profile. It reads the
 * editor's launch site from live game singletons.
 */
using System;
using System.Linq;

namespace BetterRocket
{
    internal static class AscentCapture
    {
        public static Core.AscentEnvironment Capture(string selectedBody = "")
        {
            var launchSite = EditorLogic.fetch.launchSiteName;
            CelestialBody launchBody = PSystemSetup.Instance.GetLaunchSiteBody(launchSite) ?? FlightGlobals.GetHomeBody();
            // An empty name means the launch body, and an unknown name leaves null for the
            // exception below.
            var body = selectedBody.Length == 0 ? launchBody : FlightGlobals.Bodies.FirstOrDefault(b => b.bodyName == selectedBody);
            if (body == null) throw new ArgumentException("Selected celestial body is unavailable: " + selectedBody);
            LaunchSite launch = PSystemSetup.Instance.GetLaunchSite(launchSite);
            // Away from the launch body, the start is taken as latitude 0 and altitude 0.
            double latitude = body == launchBody && SpaceCenter.Instance != null ? SpaceCenter.Instance.Latitude : 0;
            double altitude = 0;
            if (body == launchBody && launch != null && launch.GetWorldPos() != null)
            {
                latitude = body.GetLatitude(launch.GetWorldPos().position);
                altitude = Math.Max(0, body.GetAltitude(launch.GetWorldPos().position));
            }

            // Airless bodies get empty tables. 1025 samples give 1024 equal steps, so a 70000 m
            // atmosphere is sampled every 68.36 m.
            int samples = body.atmosphere ? 1025 : 0;
            var altitudes = new double[samples];
            var pressures = new double[samples];
            for (int i = 0; i < samples; i++)
            {
                altitudes[i] = body.atmosphereDepth * i / (samples - 1);
                pressures[i] = Math.Max(0, body.GetPressureAtm(altitudes[i]));
            }
            // Spin rate is 2π / rotationPeriod, or 0 when the body does not rotate.
            return new Core.AscentEnvironment(body.bodyName, body.gravParameter, body.Radius,
                body.rotates && body.rotationPeriod != 0 ? 2 * Math.PI / body.rotationPeriod : 0,
                latitude, altitude, altitudes, pressures);
        }
    }
}

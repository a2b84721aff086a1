using System;
using System.IO;
using System.Linq;
using KSP.Localization;

namespace BetterRocket.Example
{
    /// <summary>
    /// Does the game's part and no more: a Kerbin-like home body with a launch pad, an airless moon,
    /// a two-stage ship in the editor and the mod's localization loaded; then it starts the mod's
    /// add-on as the game would. The mod's log goes to the console.
    /// </summary>
    public static class Example
    {
        public static void Main()
        {
            LoadLocalization(Path.Combine(AppContext.BaseDirectory, "en-us.cfg"));
            Setup();
            var addon = typeof(CapturedVessel).Assembly.GetTypes().Single(t => t.IsDefined(typeof(KSPAddon), false));
            addon.GetMethod("Start").Invoke(Activator.CreateInstance(addon), null);
        }

        /// <summary>Reads the "#key = text" lines of a localization file into the localizer.</summary>
        public static void LoadLocalization(string path)
        {
            foreach (string line in File.ReadLines(path).Select(l => l.Trim()).Where(l => l.StartsWith("#") && l.Contains("=")))
                Localizer.Tags[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
        }

        /// <summary>The bodies, the launch pad at 0.0972° S and 70 m, and the ship: 25.5 t with about 6.75 km/s.</summary>
        public static void Setup()
        {
            var home = new CelestialBody { bodyName = "Kerbin", gravParameter = 3.5316e12, Radius = 600000, rotates = true, rotationPeriod = 21600, atmosphere = true, atmosphereDepth = 70000, scaleHeight = 5600, isHomeWorld = true };
            var moon = new CelestialBody { bodyName = "Mun", gravParameter = 6.5138398e10, Radius = 200000, rotates = true, rotationPeriod = 138984 };
            FlightGlobals.Bodies.Clear();
            FlightGlobals.Bodies.AddRange(new[] { home, moon });
            double latitude = -.0972 * Math.PI / 180, radius = 600000 + 70;
            PSystemSetup.Instance = new PSystemSetup();
            PSystemSetup.Instance.launchSites.Add(new LaunchSite
            {
                name = "LaunchPad", body = home,
                worldPos = new LaunchSite.WorldPos { position = new Vector3d(radius * Math.Cos(latitude), 0, radius * Math.Sin(latitude)) }
            });
            SpaceCenter.Instance = new SpaceCenter { Latitude = -.5 };
            var ship = new ShipConstruct { shipName = "Example" };
            Part Add(uint id, string name, double mass, int separatedInStage, double fuelMass = 0)
            {
                var part = new Part { persistentId = id, partName = name, mass = mass, separatedInStage = separatedInStage };
                // Liquid fuel and oxidizer in the 9:11 mix the engines burn, 5 kg a unit.
                if (fuelMass > 0)
                    part.resources.AddRange(new[]
                    {
                        new PartResource { id = 1, resourceName = "LiquidFuel", amount = fuelMass * .45 / 5, maxAmount = fuelMass * .45 / 5, density = 5 },
                        new PartResource { id = 2, resourceName = "Oxidizer", amount = fuelMass * .55 / 5, maxAmount = fuelMass * .55 / 5, density = 5 }
                    });
                ship.parts.Add(part);
                return part;
            }
            void Engine(Part part, int stage, double thrust, double vacuumIsp, double seaLevelIsp)
            {
                part.stage = stage;
                var engine = new ModuleEngines { maxThrust = thrust, atmosphereCurve = new Curve { keys = new double[] { 0, 1 }, values = new[] { vacuumIsp, seaLevelIsp } } };
                engine.propellants.Add(new Propellant { id = 1, ratio = .9 });
                engine.propellants.Add(new Propellant { id = 2, ratio = 1.1 });
                part.engines.Add(engine);
            }
            Add(1, "probe", 800, -1);
            Add(2, "upper tank", 400, -1, 3600);
            Engine(Add(3, "upper engine", 500, -1), 0, 60000, 345, 120);
            Add(4, "lower tank", 2000, 1, 16000);
            Engine(Add(5, "lower engine", 2200, 1), 2, 400000, 300, 265);
            EditorLogic.fetch = new EditorLogic { launchSiteName = "LaunchPad", ship = ship };
        }
    }
}

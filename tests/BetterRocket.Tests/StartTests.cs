/*
 * Starts the add-on on the example ship and checks what it logs. Start loads English localization,
 * builds the example, applies a per-test change, and collects every logged line while Start runs.
 * Key maps a logged message back to its localization tag.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KSP.Localization;
using Xunit;

namespace BetterRocket.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time, which these tests need because they replace
    /// the shared static logger.
    /// </summary>
    [Collection("Game")]
    public class StartTests
    {
        /// <summary>Starts the add-on on the example's ship, after the change given, and returns what it logged.</summary>
        static List<string> Start(System.Action change)
        {
            Example.Example.LoadLocalization(Path.Combine(System.AppContext.BaseDirectory, "en-us.cfg"));
            Example.Example.Setup();
            // This runs after Setup, so the change edits the newly built ship before the add-on
            // reads it.
            change();
            var log = new List<string>();
            UnityEngine.Debug.Logger = log.Add;
            try { new BetterRocketAddon().Start(); }
            finally { UnityEngine.Debug.Logger = System.Console.WriteLine; }
            return log;
        }

        /// <summary>
        /// The formatter returns the key unchanged, so the result is the catalog's tag instead of
        /// translated text.
        /// </summary>
        static string Key(string message) => new DiagnosticCatalog(Localizer.Tags).Translate(message, (key, arguments) => key);

        [Fact]
        public void TheStartLogsFeasibleResultsForAllThreeModes()
        {
            var log = Start(() => { });
            foreach (string mode in new[] { "A", "B", "C" })
            {
                string status = log.Single(l => l.StartsWith("BetterRocket Mode " + mode + ": Feasible. "));
                // The text after the first ". " is the diagnostic that follows "Feasible.".
                Assert.StartsWith("#BetterRocket_diag_", Key(status.Substring(status.IndexOf(". ") + 2)));
                Assert.Contains(log, l => l.StartsWith("BetterRocket Mode " + mode + ": payload "));
                Assert.Equal(2, log.Count(l => l.StartsWith("BetterRocket Mode " + mode + ":   stage ") && l.EndsWith(" m/s optimized")));
            }
            Assert.Contains(log, l => l.StartsWith("BetterRocket Mode C: payload ") && l.Contains(", margin ") && l.Contains(", flight time "));
        }

        [Fact]
        public void AShipWithoutEnginesLogsTheTranslatedModelError()
        {
            var log = Start(() => EditorLogic.fetch.ship.parts.ForEach(p => p.engines.Clear()));
            // Only this one line is logged, so no mode results are reported.
            Assert.Equal(new[] { "BetterRocket: No simulated phases are available." }, log);
            Assert.Equal("#BetterRocket_diag_model_no_phases", Key("No simulated phases are available."));
        }
    }
}

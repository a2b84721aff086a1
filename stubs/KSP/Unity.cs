// Stand-in for the game engine's and the game's add-on plumbing (which cannot be had here): the base
// class of an add-on, the attribute the game finds add-ons by, the log, and the localizer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public class MonoBehaviour { }

    public static class Debug
    {
        /// <summary>Where log lines go; the console unless whoever plays the game sets another.</summary>
        public static Action<string> Logger = Console.WriteLine;
        public static void Log(object message) => Logger(Convert.ToString(message, CultureInfo.InvariantCulture));
    }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { EditorAny }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

namespace KSP.Localization
{
    public static class Localizer
    {
        /// <summary>Localization entries by key, as loaded from the localization files.</summary>
        public static Dictionary<string, string> Tags = new Dictionary<string, string>();

        /// <summary>The entry for a key (or the text itself when no entry has it) with each &lt;&lt;n&gt;&gt; filled from the n-th argument.</summary>
        public static string Format(string template, params object[] arguments)
        {
            string text = Tags.TryGetValue(template, out var entry) ? entry : template;
            return Regex.Replace(text, @"<<(\d+)>>", m =>
            {
                int index = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) - 1;
                return index >= 0 && index < arguments.Length ? Convert.ToString(arguments[index], CultureInfo.InvariantCulture) : m.Value;
            });
        }
    }
}

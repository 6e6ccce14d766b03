/*
 * Stand-in for the game's translations and constants: Lang looks keys up in the loaded lang files,
 * "domain:key" or a plain key of the game's own domain, and formats the arguments.
 */
using System.Globalization;

namespace Vintagestory.API.Config;

public static class Lang {
    public static readonly Dictionary<string, string> Entries = new();

    public static string Get(string key, params object[] args) {
        string full = key.Contains(':') ? key : "game:" + key;
        return string.Format(CultureInfo.InvariantCulture, Entries.GetValueOrDefault(full, key), args);
    }
}

public static class GlobalConstants {
    public const int DamageLogChatGroup = -5;
}

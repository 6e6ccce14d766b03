/*
 * Stand-in for the game's wildcard matching of asset codes: "*" in the domain or the path matches
 * any run of characters.
 */
using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace Vintagestory.API.Util;

public static class WildcardUtil {
    public static bool Match(AssetLocation pattern, AssetLocation code) =>
        Match(pattern.Domain, code.Domain) && Match(pattern.Path, code.Path);

    static bool Match(string pattern, string text) =>
        Regex.IsMatch(text, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
}

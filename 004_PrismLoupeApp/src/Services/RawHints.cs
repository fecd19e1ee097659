/*
 * Finds a regex token in a name only where no uppercase letter or digit touches it.
 */
using System.Text.RegularExpressions;
using PrismLoupe.Core.Imaging;

namespace PrismLoupe.App.Services;

internal static class RawHints
{
    private static Match Token(string token, ref string name) =>
        Regex.Match(name, $@"(?<![A-Z0-9])(?:{token})(?![A-Z0-9])");
}

/*
 * Checks that a character span holds only the digits 0-9 and lowercase a-f, so uppercase hex
 * fails.
 */
namespace CalbeNix.Node;

internal static class LocalBridgeHex
{
    internal static bool ContainsOnlyLowerHex(this ReadOnlySpan<char> text)
    {
        foreach (var character in text)
        {
            if (!char.IsAsciiHexDigitLower(character))
            {
                return false;
            }
        }

        // An empty span also returns true.
        return true;
    }
}

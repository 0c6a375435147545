/*
 * True when the source name and token are non-empty, the tokens are equal, and the display name is
 * the source name, alone or plus "(Clone)".
 */
namespace SkinCloneCompatibility;

public static class BaseSkinRule
{
    public static bool Matches(string sourceName, string sourceToken, string displayName, string displayToken)
    {
        return !string.IsNullOrEmpty(sourceName)
            && !string.IsNullOrEmpty(sourceToken)
            && sourceToken == displayToken
            && (displayName == sourceName || displayName == sourceName + "(Clone)");
    }
}

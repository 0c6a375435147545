/*
 * A display skin matches a source skin when both tokens are equal and non-empty and its name is
 * the non-empty source name, bare or plus "(Clone)".
 */
namespace SkinCloneCompatibility;

public static class BaseSkinRule
{
    public static bool Matches(string sourceName, string sourceToken,
        string displayName, string displayToken)
        => !string.IsNullOrEmpty(sourceName)
        && !string.IsNullOrEmpty(sourceToken)
        && sourceToken == displayToken
        && (displayName == sourceName || displayName == sourceName + "(Clone)");
}

/*
 * Decides whether a candidate object is a clone of a registered one by comparing index, token and
 * name.
 */
namespace SkinCloneCompatibility;

public static class CloneRule
{
    // Identical ordinal and token, plus the exact clone suffix.
    public static bool Matches(int candidateIndex, int registeredIndex, string candidateToken,
        string registeredToken, string candidateName, string registeredName)
    {
        // Two indexes of -1 still fail because only non-negative ordinals count; for example, the
        // candidate name "Foo(Clone)" matches the registered name "Foo".
        return candidateIndex >= 0 && candidateIndex == registeredIndex
            && !string.IsNullOrEmpty(candidateToken) && candidateToken == registeredToken
            && candidateName == registeredName + "(Clone)";
    }
}

/*
 * A candidate counts as a clone only when both indices are equal and non-negative, the tokens are
 * equal and non-empty, and its name is the registered name plus "(Clone)".
 */
namespace SkinCloneCompatibility;

public static class CloneRule
{
    public static bool Matches(int candidateIndex, int registeredIndex, string candidateToken,
        string registeredToken, string candidateName, string registeredName)
        => candidateIndex >= 0
        && candidateIndex == registeredIndex
        && !string.IsNullOrEmpty(candidateToken)
        && candidateToken == registeredToken
        && candidateName == registeredName + "(Clone)";
}

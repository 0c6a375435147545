// Test input: the menu converter's place in R2API.Skins, with nothing in it.
namespace R2API;

public static class Skins
{
    private static void OnMainMenuInitialized() { }
}

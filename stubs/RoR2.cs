// Stand-in for the game's RoR2 types that the plug-in and its test inputs use. The game is the host
// and is not rebuilt. The fields are public fields, as the IL rules look for ldfld/stfld of them.
using UnityEngine;

namespace RoR2;

public enum SkinIndex { }

public class SkinDef : ScriptableObject
{
    public string nameToken;
    public SkinIndex skinIndex;
    public SkinDef[] baseSkins;
}

public class ModelSkinController : MonoBehaviour
{
    public SkinDef[] skins;
}

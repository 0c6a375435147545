// Stand-in for the Unity engine's types that the plug-in and its test inputs use. The engine is the
// host and is not rebuilt: these objects have no native side, so none is ever destroyed.
namespace UnityEngine;

public class Object
{
    public string name { get; set; }

    /// <summary>
    /// Unity truthiness: an object is true while it exists, here while the reference is not null.
    /// </summary>
    public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null);
    public static bool operator ==(Object x, Object y) => ReferenceEquals(x, y);
    public static bool operator !=(Object x, Object y) => !ReferenceEquals(x, y);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// Copies the original's fields into a new object named "&lt;name&gt;(Clone)".
    /// </summary>
    public static T Instantiate<T>(T original) where T : Object
    {
        var copy = (T)original.MemberwiseClone();
        copy.name = original.name + "(Clone)";
        return copy;
    }
}

public class ScriptableObject : Object { }
public class MonoBehaviour : Object { }
public class GameObject : Object { }

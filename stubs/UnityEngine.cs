// Stand-in for the Unity engine: the members the plug-in calls. Nothing is drawn, transforms only
// translate, and Engine.Step is the stand-in's own frame loop for a host.
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using StbImageSharp;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    private static readonly List<Object> live = new();
    private static int lastId;
    private readonly int id = ++lastId;
    private bool destroyed;

    public Object() => live.Add(this);
    public virtual string name { get; set; } = string.Empty;
    public int GetInstanceID() => id;

    // Unlike Unity's, this destroys at once, not at the end of the frame.
    public static void Destroy(Object? target)
    {
        if (target is null || target.destroyed) return;
        target.destroyed = true;
        live.Remove(target);
        target.OnDestroyed();
    }

    private protected virtual void OnDestroyed() { }

    // Unlike Unity's, this finds inactive objects too.
    public static Object[] FindObjectsOfType(Type type) => live.Where(type.IsInstanceOfType).ToArray();

    // A destroyed object equals null, as in Unity.
    public static bool operator ==(Object? a, Object? b) => ReferenceEquals(Alive(a), Alive(b));
    public static bool operator !=(Object? a, Object? b) => !(a == b);
    private static Object? Alive(Object? target) => target is null || target.destroyed ? null : target;
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    private bool activeSelf = true;

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
    }

    public Transform transform { get; }
    public int layer;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component
    {
        // An injected type has only the IntPtr constructor, usable once registered.
        var injected = typeof(T).GetConstructor(Type.EmptyTypes) == null;
        if (injected && !ClassInjector.Registered.Contains(typeof(T)))
            throw new InvalidOperationException(typeof(T) + " is not registered in Il2Cpp");
        var component = (T)Activator.CreateInstance(typeof(T), injected ? new object[] { IntPtr.Zero } : null)!;
        component.gameObject = this;
        components.Add(component);
        return component;
    }

    internal IEnumerable<T> InChildren<T>(bool includeInactive) => includeInactive || activeInHierarchy
        ? components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.InChildren<T>(includeInactive)))
        : Enumerable.Empty<T>();

    private protected override void OnDestroyed()
    {
        foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
        foreach (var component in components.ToArray()) Destroy(component);
        transform.parent?.children.Remove(transform);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.InChildren<T>(includeInactive).ToArray();
    private protected override void OnDestroyed() => gameObject.components.Remove(this);
}

public sealed class Transform : Component
{
    internal readonly List<Transform> children = new();
    public Transform? parent { get; private set; }
    public Vector3 localPosition;

    public Vector3 position
    {
        get => parent == null ? localPosition : parent.position + localPosition;
        set => localPosition = parent == null ? value : value - parent.position;
    }

    public Vector3 TransformPoint(Vector3 point) => position + point;
    public Vector3 InverseTransformPoint(Vector3 point) => point - position;

    public void SetParent(Transform? newParent, bool worldPositionStays)
    {
        var world = position;
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
        if (worldPositionStays) position = world;
    }
}

public class MonoBehaviour : Component
{
    internal bool started;
    public MonoBehaviour() { }
    public MonoBehaviour(IntPtr pointer) { }

    private protected override void OnDestroyed()
    {
        base.OnDestroyed();
        Send("OnDestroy");
    }

    internal void Send(string message) =>
        GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
}

public sealed class Animator : Component
{
    public bool isHuman;

    // The stand-in's avatar maps each bone to the transform below that has the bone's name.
    public Transform? GetBoneTransform(HumanBodyBones bone) =>
        isHuman ? GetComponentsInChildren<Transform>(true).FirstOrDefault(transform => transform.name == bone.ToString()) : null;
}

public class Renderer : Component
{
    public bool enabled = true;
    public Material? sharedMaterial;
}

public sealed class MeshRenderer : Renderer { }
public sealed class SkinnedMeshRenderer : Renderer { public Mesh? sharedMesh; }
public sealed class MeshFilter : Component { public Mesh? sharedMesh; }

public sealed class Mesh : Object
{
    /// <summary>
    /// Unity's vertices getter returns a copy, while this field hands out the mesh's own array.
    /// </summary>
    public Vector3[] vertices = Array.Empty<Vector3>();
    public Vector2[] uv = Array.Empty<Vector2>();
    public int[] triangles = Array.Empty<int>();

    /// <summary>
    /// Both are empty here, unlike Unity, which computes normals and bounds from the vertices and
    /// triangles.
    /// </summary>
    public void RecalculateNormals() { }
    public void RecalculateBounds() { }
}

public sealed class Shader : Object
{
    /// <summary>
    /// Only these two shaders exist, each with just the listed properties, so Find of any other
    /// name gives null.
    /// </summary>
    private static readonly Shader[] builtIn =
    {
        new("Standard", "_Color _MainTex _Glossiness _Metallic"), new("Unlit/Texture", "_MainTex"),
    };

    internal readonly string[] properties;
    private Shader(string name, string properties) => (this.name, this.properties) = (name, properties.Split(' '));
    /// <summary>
    /// Always true here; Unity's answer depends on the graphics device.
    /// </summary>
    public bool isSupported => true;
    public static Shader? Find(string name) => builtIn.FirstOrDefault(shader => shader.name == name);
}

public sealed class Material : Object
{
    private readonly Shader shader;
    public Material(Shader shader) => this.shader = shader;
    public Texture2D? mainTexture;
    public bool HasProperty(string name) => shader.properties.Contains(name);
    // Nothing is drawn, so the values are not kept.
    public void SetColor(string name, Color value) { }
    public void SetFloat(string name, float value) { }
}

public sealed class Texture2D : Object
{
    /// <summary>
    /// Format and mip chain are ignored; only the size is kept.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) => (this.width, this.height) = (width, height);
    public int width { get; internal set; }
    public int height { get; internal set; }
    public FilterMode filterMode;
    public TextureWrapMode wrapMode;
}

public static class ImageConversion
{
    // Decodes with StbImageSharp and takes the image's size; false when the data does not decode.
    public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable)
    {
        try
        {
            // markNonReadable is ignored and the decoded pixels are dropped, while Unity's
            // LoadImage keeps them in the texture.
            var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            (texture.width, texture.height) = (image.Width, image.Height);
            return true;
        }
        catch (Exception) { return false; }
    }
}

/// <summary>
/// Record equality compares exactly, unlike Unity's Vector3 ==, which accepts a tiny difference.
/// </summary>
public record struct Vector3(float x, float y, float z)
{
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt(Dot(a - b, a - b));
    private static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
}

public record struct Vector2(float x, float y);

public record struct Color(float r, float g, float b, float a) { public static Color white => new(1, 1, 1, 1); }

public static class Mathf { public static float Abs(float value) => Math.Abs(value); }

public enum HumanBodyBones
{
    /// <summary>
    /// Only fifteen bones are listed, with no Spine or Neck, so Chest, Head and the arm values
    /// differ from Unity's numbers.
    /// </summary>
    Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Chest, Head,
    LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand
}

public enum TextureFormat { RGBA32 = 4 }
public enum FilterMode { Point, Bilinear }
public enum TextureWrapMode { Repeat, Clamp }
public enum KeyCode { None, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

public static class Time { public static float unscaledTime { get; internal set; } }

public static class Input
{
    internal static HashSet<KeyCode> pressed = new();
    public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
}

// The stand-in's own frame: advances unscaledTime, holds the keys pressed in it, and sends Start
// once, then Update, then LateUpdate to each behaviour on an active object, as Unity does.
public static class Engine
{
    public static void Step(float seconds, params KeyCode[] keys)
    {
        Time.unscaledTime += seconds;
        Input.pressed = new HashSet<KeyCode>(keys);
        foreach (var message in new[] { "Start", "Update", "LateUpdate" })
            foreach (var behaviour in Object.FindObjectsOfType(typeof(MonoBehaviour)).Cast<MonoBehaviour>())
                if (behaviour != null && behaviour.gameObject.activeInHierarchy && behaviour.started == (message != "Start"))
                {
                    behaviour.started = true;
                    behaviour.Send(message);
                }
    }
}

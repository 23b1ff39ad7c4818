/*
 * Shared test host; tests run one at a time because the scene, Log and the console writer are
 * static.
 */
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torleto.VillagerCharacter.Tests;

// The host's part: a fresh scene, the plug-in loaded, frames, the log.
internal static class Host
{
    internal static StringWriter Log = new();

    internal static void Load()
    {
        // Destroying every game object, children included, empties the scene a previous test left.
        foreach (var item in UnityEngine.Object.FindObjectsOfType(typeof(GameObject))) UnityEngine.Object.Destroy(item);
        Console.SetOut(Log = new StringWriter());
        new Plugin().Load();
    }

    internal static void Run(float seconds)
    {
        // Steps of 0.1 s give about ten frames per second of time asked for.
        for (var time = 0f; time < seconds; time += 0.1f) Engine.Step(0.1f);
    }

    internal static MeshFilter[] Parts(Animator body) => body.GetComponentsInChildren<MeshFilter>(true);
    internal static bool OriginalOn(Animator body) => body.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].enabled;
    internal static string Shipped(string file) => Path.Combine(AppContext.BaseDirectory, "Assets", file);
}

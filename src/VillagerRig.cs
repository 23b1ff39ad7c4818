using Player;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torleto.VillagerCharacter;

internal sealed partial class LobbyVillagerRig
{
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Release(originals, objects, meshes, material);
    }

    /// <summary>Restores the originals that still exist, then destroys what was built. The material
    /// is null when the constructor failed before making it.</summary>
    internal static void Release(List<(Renderer renderer, bool enabled)> originals, List<GameObject> objects, List<Mesh> meshes, Material? material)
    {
        foreach (var (renderer, enabled) in originals)
            if (renderer != null) renderer.enabled = enabled;
        foreach (var visual in objects)
            if (visual != null) UnityEngine.Object.Destroy(visual);
        foreach (var mesh in meshes) UnityEngine.Object.Destroy(mesh);
        if (material != null) UnityEngine.Object.Destroy(material);
    }
}

/// <summary>LobbyVillagerRig's work on a player's own body, each limb part sized to its limb.</summary>
internal sealed class VillagerRig : IDisposable
{
    private readonly Animator animator;
    private readonly Material material;
    private readonly List<GameObject> objects = new();
    private readonly List<Mesh> meshes = new();
    private readonly List<(Renderer renderer, bool enabled)> originals = new();
    private bool disposed;

    internal VillagerRig(PlayerAgent agent, ModelData model, Texture2D texture)
    {
        animator = agent.BodyAnimator ?? throw new InvalidOperationException("人物动画未生成");
        var renderers = animator.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(renderer => renderer.sharedMesh != null).ToArray();
        if (renderers.Length == 0) throw new InvalidOperationException("人物蒙皮网格未生成");
        try
        {
            var bones = LobbyVillagerRig.FindBones(animator, "人物");
            var root = animator.transform;
            var scale = LobbyVillagerRig.HeightScale(root, bones, model, "人物");
            material = LobbyVillagerRig.CreateMaterial(texture);
            foreach (var part in model.Parts)
            {
                var bone = bones[part.Bone];
                var at = root.InverseTransformPoint(bone.position);
                // A limb part spans its bone to the next one down. Example: a shin of Length 0.42
                // on a knee 0.4 above the foot is scaled by 0.4 / 0.42. Other parts take the body's
                // scale.
                var size = part.EndBone.Length > 0
                    ? Vector3.Distance(at, root.InverseTransformPoint(bones[part.EndBone].position)) / part.Length
                    : scale;
                // Vertices are taken relative to the anchor, so the anchor lands on the bone.
                var anchor = new Vector3(part.Anchor[0], part.Anchor[1], part.Anchor[2]);
                var vertices = part.Vertices.Select(vertex => bone.InverseTransformPoint(
                    root.TransformPoint(at + (new Vector3(vertex[0], vertex[1], vertex[2]) - anchor) * size))).ToArray();
                objects.Add(LobbyVillagerRig.BuildPart("TORLETO_Villager_", part, bone, vertices, renderers[0].gameObject.layer, material, meshes));
            }
            foreach (var renderer in renderers) originals.Add((renderer, renderer.enabled));
            HideOriginals();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    internal int Parts => objects.Count;

    /// <summary>False once the body animator changed or a part was destroyed: the driver rebuilds.</summary>
    internal bool Valid(PlayerAgent agent) => agent.BodyAnimator == animator && objects.All(visual => visual != null);

    /// <summary>The game turns the originals back on, so the driver calls this every frame.</summary>
    internal void HideOriginals()
    {
        foreach (var (renderer, _) in originals)
            if (renderer != null) renderer.enabled = false;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        LobbyVillagerRig.Release(originals, objects, meshes, material);
    }
}

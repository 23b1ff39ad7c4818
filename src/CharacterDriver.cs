/*
 * Replaces the look of chosen player characters, and of lobby preview bars when the local player
 * is included, with a block-built villager mesh made from a JSON model and a PNG atlas. Start
 * loads and checks both once; if either fails, the model stays null and nothing is replaced for
 * the rest of the session. LateUpdate rescans about once a second. Each scan builds a VillagerRig
 * for each live player agent and a LobbyVillagerRig for each active lobby bar, keyed by Unity
 * instance ID, and disposes rigs whose objects are gone. A failed build waits 15 seconds in
 * retryAt before it is tried again.
 */
using BepInEx.Logging;
using CellMenu;
using Il2CppInterop.Runtime;
using Player;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Torleto.VillagerCharacter;

public sealed class CharacterDriver : MonoBehaviour
{
    /// <summary>
    /// Null after a failed Start, which makes LateUpdate return early every frame.
    /// </summary>
    private ModelData? model;
    private Texture2D? texture;
    /// <summary>
    /// Unscaled time of the next allowed scan; setting it to 0 forces a scan on the next
    /// LateUpdate.
    /// </summary>
    private float nextScan;
    private readonly Dictionary<int, VillagerRig> rigs = new();
    private readonly Dictionary<int, LobbyVillagerRig> lobbyRigs = new();
    /// <summary>
    /// Maps an instance ID to the unscaled time before which a failed build is not retried. Agent
    /// IDs and lobby-bar IDs share this map, and entries are pruned when their ID is not seen in a
    /// scan.
    /// </summary>
    private readonly Dictionary<int, float> retryAt = new();

    /// <summary>
    /// The IntPtr constructor lets Il2CppInterop wrap the native object for this injected type.
    /// </summary>
    public CharacterDriver(IntPtr pointer) : base(pointer) { }

    public void Start()
    {
        try
        {
            model = ModelData.Read(Path.Combine(Plugin.AssetFolder, "villager_model.json"));
            var file = Path.Combine(Plugin.AssetFolder, model.Texture);
            var info = new FileInfo(file);
            // The size comes from file metadata before reading, so a file over 4 MB is never
            // loaded into memory.
            if (info.Length > 4L * 1024 * 1024) throw new InvalidDataException("人物贴图超过 4 MB");
            var bytes = File.ReadAllBytes(file);
            // At least 24 bytes are needed because the width and height read below end at byte 23.
            // The first eight bytes must equal the fixed signature array.
            if (bytes.Length < 24 || !bytes.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
                throw new InvalidDataException("人物贴图不是有效 PNG");
            var width = ReadBigEndian(bytes, 16);
            var height = ReadBigEndian(bytes, 20);
            // Each dimension must be 1..2048, so a 4096 by 64 image is rejected before decoding.
            if (width is < 1 or > 2048 || height is < 1 or > 2048)
                throw new InvalidDataException("人物贴图尺寸超过限制");
            // The 2 by 2 size is a placeholder; LoadImage resizes the texture to the decoded
            // image.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, bytes, false))
                throw new InvalidDataException("人物贴图解码失败");
            texture.name = "TORLETO_Villager_PixelAtlas";
            // Point filtering keeps the atlas texels sharp, and clamping stops texels from the
            // opposite edge bleeding in.
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
        }
        catch (Exception exception)
        {
            // Clearing the model here keeps the original characters for the rest of the session.
            model = null;
            Plugin.Logger.LogError("人物皮肤未启用，原人物保持不变：" + exception);
        }
    }

    /// <summary>
    /// Combines four bytes, most significant first; bytes 00 00 01 00 give 256.
    /// </summary>
    private static uint ReadBigEndian(byte[] bytes, int offset) =>
        ((uint)bytes[offset] << 24) | ((uint)bytes[offset + 1] << 16) | ((uint)bytes[offset + 2] << 8) | bytes[offset + 3];

    public void Update()
    {
        // The hotkey flips the saved Enabled setting and zeroes nextScan, so switching on rescans
        // at once instead of waiting up to a second.
        if (Input.GetKeyDown(Plugin.Toggle.Value))
        {
            Plugin.Enabled.Value = !Plugin.Enabled.Value;
            nextScan = 0;
            Plugin.Logger.LogInfo(Plugin.Enabled.Value ? "方块村民外观已开启" : "方块村民外观已关闭，恢复原人物");
        }
        // While disabled, Clear runs only if any rig remains; afterwards both maps are empty and
        // this check does nothing.
        if (!Plugin.Enabled.Value && rigs.Count + lobbyRigs.Count > 0) Clear();
    }

    public void LateUpdate()
    {
        if (!Plugin.Enabled.Value || model is null || texture == null) return;
        // Unscaled time keeps the one-second rhythm independent of the game's time scale. An
        // exception aborts only the current scan, and the next scan comes a second later.
        if (Time.unscaledTime >= nextScan)
        {
            nextScan = Time.unscaledTime + 1f;
            try { Scan(); }
            catch (Exception exception) { Plugin.Logger.LogWarning("人物扫描失败，稍后重试：" + exception.Message); }
        }
        // HideOriginals runs every frame for player rigs, not only on scans. Lobby rigs disable
        // their renderers just once, in their constructor.
        foreach (var rig in rigs.Values) rig.HideOriginals();
    }

    private void Scan()
    {
        // Slots are parsed from the comma list, skipping blanks, non-numbers and values outside
        // 0..3; "0, 2,x,5" gives {0, 2}.
        var wanted = new HashSet<int>();
        foreach (var value in Plugin.Slots.Value.Split(','))
            if (int.TryParse(value.Trim(), out var slot) && slot is >= 0 and <= 3)
                wanted.Add(slot);

        // Collects every instance ID seen in this scan, for both agents and lobby bars; rigs and
        // retry entries missing from it are dropped at the end.
        var alive = new HashSet<int>();
        foreach (var slot in wanted)
        {
            var agent = PlayerManager.Current?.GetPlayerAgentInSlot(slot);
            // Skipped agents are never added to alive, so any rig they had is disposed at the end
            // of the scan.
            if (agent == null || agent.IsBeingDestroyed || agent.IsBeingDespawned || !agent.gameObject.activeInHierarchy)
                continue;
            var local = PlayerManager.GetLocalPlayerAgent();
            // The local player is skipped unless IncludeLocal is set; skipping it also keeps its
            // ID out of alive.
            if (!Plugin.IncludeLocal.Value && local != null && local.GetInstanceID() == agent.GetInstanceID())
                continue;
            var id = agent.GetInstanceID();
            alive.Add(id);
            if (rigs.TryGetValue(id, out var rig))
            {
                // A rig that still passes Valid is kept. Otherwise it is disposed and a new one is
                // built in this same pass, unless a retry wait applies.
                if (rig.Valid(agent)) continue;
                rig.Dispose();
                rigs.Remove(id);
            }
            // The ID is already in alive at this point, so its retry wait survives the pruning at
            // the end.
            if (retryAt.TryGetValue(id, out var retryAfter) && Time.unscaledTime < retryAfter)
                continue;
            VillagerRig? newRig = null;
            try
            {
                newRig = new VillagerRig(agent, model!, texture!);
                rigs.Add(id, newRig);
                retryAt.Remove(id);
                Plugin.Logger.LogInfo($"村民外观已挂载：槽位 {slot} / {agent.PlayerName} / {newRig.Parts} 个骨骼分组");
            }
            catch (Exception exception)
            {
                // Frees a partially registered rig; newRig is still null if the constructor itself
                // threw.
                newRig?.Dispose();
                retryAt[id] = Time.unscaledTime + 15f;
                Plugin.Logger.LogWarning($"槽位 {slot} 保留原人物，未替换：{exception.Message}");
            }
        }
        // The lobby preview shows the local player, so it needs IncludeLocalPlayer. A bar with no
        // character yet throws and waits 15 seconds, as a slot does.
        if (Plugin.IncludeLocal.Value)
            foreach (var found in FindObjectsOfType(Il2CppType.Of<CM_PlayerLobbyBar>()))
            {
                var bar = found.Cast<CM_PlayerLobbyBar>();
                // Inactive bars are not marked alive, so their lobby rig is disposed below.
                if (bar == null || !bar.gameObject.activeInHierarchy) continue;
                var id = bar.GetInstanceID();
                alive.Add(id);
                // Unlike player rigs, an existing lobby rig is never rechecked; it is rebuilt only
                // after its bar drops out of a scan.
                if (lobbyRigs.ContainsKey(id) || (retryAt.TryGetValue(id, out var retryAfter) && Time.unscaledTime < retryAfter))
                    continue;
                try
                {
                    lobbyRigs.Add(id, new LobbyVillagerRig(bar, model!, texture!));
                    retryAt.Remove(id);
                    Plugin.Logger.LogInfo($"村民外观已挂载：大厅预览 {bar.name}");
                }
                catch (Exception exception)
                {
                    retryAt[id] = Time.unscaledTime + 15f;
                    Plugin.Logger.LogWarning($"大厅预览 {bar.name} 保留原人物，未替换：{exception.Message}");
                }
            }
        // Keys are copied with ToArray before removal because a Dictionary cannot be modified
        // while it is being enumerated.
        foreach (var id in rigs.Keys.Where(id => !alive.Contains(id)).ToArray())
        {
            rigs[id].Dispose();
            rigs.Remove(id);
        }
        foreach (var id in lobbyRigs.Keys.Where(id => !alive.Contains(id)).ToArray())
            if (lobbyRigs.Remove(id, out var rig)) rig.Dispose();
        // Drops retry entries for IDs not seen in this scan, so a returning object is tried
        // straight away.
        foreach (var id in retryAt.Keys.Where(id => !alive.Contains(id)).ToArray())
            retryAt.Remove(id);
    }

    /// <summary>
    /// Disposes every rig and forgets all retry waits; used when the feature is switched off and
    /// when the driver is destroyed.
    /// </summary>
    private void Clear()
    {
        foreach (var rig in rigs.Values) rig.Dispose();
        foreach (var rig in lobbyRigs.Values) rig.Dispose();
        rigs.Clear();
        lobbyRigs.Clear();
        retryAt.Clear();
    }

    public void OnDestroy()
    {
        Clear();
        // The texture belongs to this driver and is destroyed only after every rig that uses it
        // has been disposed.
        if (texture != null) Destroy(texture);
    }
}

internal sealed partial class LobbyVillagerRig : IDisposable
{
    private readonly Material material;
    private readonly List<GameObject> objects = new();
    private readonly List<Mesh> meshes = new();
    private readonly List<(Renderer renderer, bool enabled)> originals = new();
    private bool disposed;

    /// <summary>
    /// Builds one mesh per model part on the matching bone of the lobby character and disables the
    /// character's skinned renderers. A missing animator or renderer throws before anything is
    /// created. A later failure disposes what was built and rethrows, so the driver sets a retry
    /// wait.
    /// </summary>
    internal LobbyVillagerRig(CM_PlayerLobbyBar bar, ModelData model, Texture2D texture)
    {
        var animator = bar.m_playerAnim ?? throw new InvalidOperationException("大厅人物动画未生成");
        // Drops null entries and renderers without a mesh; a null array becomes empty and throws
        // below.
        var renderers = bar.m_playerModelRenderers?.Where(renderer => renderer != null && renderer.sharedMesh != null).ToArray()
            ?? Array.Empty<SkinnedMeshRenderer>();
        if (renderers.Length == 0) throw new InvalidOperationException("大厅人物蒙皮网格未生成");
        try
        {
            var bones = FindBones(animator, "大厅人物");
            // The model alignment transform is the reference frame when it is present; otherwise
            // the animator's own transform is used.
            var root = bar.m_playerModelAlign ?? animator.transform;
            var scale = HeightScale(root, bones, model, "大厅人物");
            material = CreateMaterial(texture);
            foreach (var part in model.Parts)
            {
                var bone = bones[part.Bone];
                // Each vertex is scaled, placed in the root's space, then converted into the
                // bone's local space. Once parented, it sits where the bone is in its current pose
                // and then moves with the bone.
                var vertices = part.Vertices.Select(vertex => bone.InverseTransformPoint(
                    root.TransformPoint(new Vector3(vertex[0], vertex[1], vertex[2]) * scale))).ToArray();
                // Reuses the first renderer's layer so the parts are drawn by the same cameras as
                // the body.
                objects.Add(BuildPart("TORLETO_LobbyVillager_", part, bone, vertices, renderers[0].gameObject.layer, material, meshes));
            }
            foreach (var renderer in renderers)
            {
                // Saves each renderer's enabled state before turning it off.
                originals.Add((renderer, renderer.enabled));
                renderer.enabled = false;
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>Finds each bone of ModelData.BoneNames; the owner ("大厅人物") starts the error.</summary>
    internal static Dictionary<string, Transform> FindBones(Animator animator, string owner)
    {
        var bones = new Dictionary<string, Transform>(StringComparer.Ordinal);
        foreach (var name in ModelData.BoneNames)
        {
            Transform? bone = null;
            // On humanoid avatars each name maps through HumanBodyBones, whose members include all
            // fifteen BoneNames. Non-human rigs, and a null mapping, fall back to a search by
            // name.
            if (animator.isHuman && Enum.TryParse<HumanBodyBones>(name, out var body)) bone = animator.GetBoneTransform(body);
            if (bone == null) bone = FindBone(animator.transform, name);
            if (bone == null) throw new InvalidOperationException(owner + "缺少骨骼 " + name);
            bones.Add(name, bone);
        }
        return bones;
    }

    internal static float HeightScale(Transform root, Dictionary<string, Transform> bones, ModelData model, string owner)
    {
        // Head and left foot are measured in the root's space, so the world scale and rotation of
        // the rig cancel out.
        var head = root.InverseTransformPoint(bones["Head"].position);
        var foot = root.InverseTransformPoint(bones["LeftFoot"].position);
        // Divides the live head-to-foot height by the model's source height. A head at 1.6 and a
        // foot at 0.1 against a source of 1.8 and 0 give 1.5 / 1.8 ≈ 0.83. Validation keeps the
        // source span at 0.5 or more, so the divisor is never zero.
        var scale = Mathf.Abs(head.y - foot.y) / (model.SourceHeadHeight - model.SourceFootHeight);
        // NaN, infinity, or a value outside 0.25..3 stops the build, and the driver then waits
        // before retrying.
        if (!float.IsFinite(scale) || scale is < 0.25f or > 3f)
            throw new InvalidOperationException(owner + "比例异常");
        return scale;
    }

    /// <summary>Meshes one part from vertices in the bone's space and hangs it on the bone.</summary>
    internal static GameObject BuildPart(string prefix, ModelPart part, Transform bone, Vector3[] vertices, int layer, Material material, List<Mesh> meshes)
    {
        var mesh = new Mesh { name = prefix + part.Name };
        mesh.vertices = vertices;
        mesh.uv = part.UV.Select(uv => new Vector2(uv[0], uv[1])).ToArray();
        // Triangles are assigned after the vertices because Unity checks the indices against the
        // current vertex count.
        mesh.triangles = part.Triangles.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // The mesh goes into the caller's list so the caller can destroy it later.
        meshes.Add(mesh);
        var visual = new GameObject(prefix + part.Name) { layer = layer };
        // Parenting with worldPositionStays false keeps the vertices, already in bone space,
        // aligned with the bone.
        visual.transform.SetParent(bone, false);
        visual.AddComponent<MeshFilter>().sharedMesh = mesh;
        visual.AddComponent<MeshRenderer>().sharedMaterial = material;
        return visual;
    }

    private static Transform? FindBone(Transform root, string name)
    {
        var key = name.ToLowerInvariant();
        // Searches inactive children as well, and the first match in hierarchy order is returned.
        foreach (var transform in root.GetComponentsInChildren<Transform>(true))
        {
            // Names are reduced to lowercase letters and digits. "mixamorig:LeftFoot" becomes
            // "mixamorigleftfoot" and matches the key "leftfoot" through the mixamorig suffix, and
            // "Bip01 Head" matches through the bip01 suffix.
            var compact = new string(transform.name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
            if (compact == key || compact.EndsWith("bip01" + key, StringComparison.Ordinal)
                || compact.EndsWith("mixamorig" + key, StringComparison.Ordinal)) return transform;
        }
        return null;
    }

    internal static Material CreateMaterial(Texture2D texture)
    {
        // Shaders are tried in this order, and the first one that is found and supported is used.
        foreach (var name in new[] { "Standard", "Legacy Shaders/Diffuse", "Unlit/Texture" })
        {
            var shader = Shader.Find(name);
            if (shader == null || !shader.isSupported) continue;
            Material material = new(shader) { name = "TORLETO_LobbyVillager_PixelCloth", mainTexture = texture };
            // White tint and zero gloss and metal, where the shader has them, show the atlas
            // colours flat.
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0);
            return material;
        }
        throw new InvalidOperationException("大厅没有可用人物材质");
    }
}

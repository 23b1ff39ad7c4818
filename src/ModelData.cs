/*
 * Loads the villager model from JSON and rejects any file that breaks its limits before meshes are
 * built from it. Read caps the file at 2 MB and deserialises it with default System.Text.Json
 * options, so keys must match property names including case. It then calls Validate, which throws
 * InvalidDataException on the first broken rule. ModelPart holds one mesh group tied to one bone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Torleto.VillagerCharacter;

public sealed class ModelData
{
    public int Version { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Texture { get; set; } = string.Empty;
    public float SourceHeadHeight { get; set; }
    public float SourceFootHeight { get; set; }
    public List<ModelPart> Parts { get; set; } = new();

    /// <summary>
    /// The fifteen bones every model must cover, one part each, compared case-sensitively.
    /// </summary>
    public static readonly HashSet<string> BoneNames = new(StringComparer.Ordinal)
    {
        "Head", "Chest", "Hips", "LeftUpperLeg", "LeftLowerLeg", "LeftFoot",
        "RightUpperLeg", "RightLowerLeg", "RightFoot", "LeftUpperArm", "LeftLowerArm", "LeftHand",
        "RightUpperArm", "RightLowerArm", "RightHand"
    };

    public static ModelData Read(string path)
    {
        // Length comes from file metadata, so an oversized file is refused before it is read.
        if (new FileInfo(path).Length > 2 * 1024 * 1024)
            throw new InvalidDataException("人物模型配置过大");
        // A JSON literal null deserialises to null and is rejected here.
        var data = JsonSerializer.Deserialize<ModelData>(File.ReadAllText(path))
            ?? throw new InvalidDataException("人物模型为空");
        data.Validate();
        return data;
    }

    public void Validate()
    {
        // Version must be exactly 1, and there must be 1 to 64 parts.
        if (Version != 1 || Parts == null || Parts.Count is < 1 or > 64)
            throw new InvalidDataException("人物模型版本或分组数量无效");
        if (!float.IsFinite(SourceHeadHeight) || !float.IsFinite(SourceFootHeight) || SourceHeadHeight - SourceFootHeight < 0.5f)
            throw new InvalidDataException("人物参考身高无效");
        // Texture must be a bare .png file name with no slash, backslash or colon, because Start
        // joins it to the asset folder.
        if (string.IsNullOrWhiteSpace(Texture) || Texture.Contains('/') || Texture.Contains('\\')
            || Texture.Contains(':') || !Texture.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("贴图必须是模型目录内的 PNG 文件");
        var bones = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in Parts)
        {
            // Each part needs a name and a bone from BoneNames that no earlier part used. Together
            // with the final check requiring every bone, this means a valid model has exactly
            // fifteen parts.
            if (part == null || string.IsNullOrWhiteSpace(part.Name) || !BoneNames.Contains(part.Bone) || !bones.Add(part.Bone))
                throw new InvalidDataException("人物骨骼名称重复或无效");
            if (part.Anchor == null || part.Anchor.Length != 3 || part.Anchor.Any(value => !float.IsFinite(value) || Math.Abs(value) > 4f))
                throw new InvalidDataException("人物分组锚点无效");
            // An empty EndBone allows any Length in 0..2, while a non-empty one must be a bone
            // name and needs a Length above 0.
            if (!float.IsFinite(part.Length) || part.Length is < 0f or > 2f || part.EndBone == null
                || (part.EndBone.Length > 0 && (!BoneNames.Contains(part.EndBone) || part.Length <= 0f)))
                throw new InvalidDataException("人物肢体参考长度无效");
            // UV count must equal vertex count, and indices come in threes; for example, 4
            // vertices need 4 UVs, and 6 indices make two triangles.
            if (part.Vertices == null || part.UV == null || part.Triangles == null
                || part.Vertices.Count is < 3 or > 10000 || part.UV.Count != part.Vertices.Count
                || part.Triangles.Count is < 3 or > 60000 || part.Triangles.Count % 3 != 0)
                throw new InvalidDataException("人物网格数量无效");
            if (part.Vertices.Any(vertex => vertex == null || vertex.Length != 3
                || vertex.Any(value => !float.IsFinite(value) || Math.Abs(value) > 4f)))
                throw new InvalidDataException("人物顶点无效");
            if (part.UV.Any(uv => uv == null || uv.Length != 2 || uv.Any(value => !float.IsFinite(value) || value < 0 || value > 1)))
                throw new InvalidDataException("人物 UV 无效");
            // Every index must point at an existing vertex so that BuildPart can assign the
            // triangles without error.
            if (part.Triangles.Any(index => index < 0 || index >= part.Vertices.Count))
                throw new InvalidDataException("人物三角形索引越界");
        }
        if (BoneNames.Any(bone => !bones.Contains(bone)))
            throw new InvalidDataException("人物必须包含完整的头、身体和四肢");
    }
}

public sealed class ModelPart
{
    public string Name { get; set; } = string.Empty;
    public string Bone { get; set; } = string.Empty;
    public float[] Anchor { get; set; } = Array.Empty<float>();
    public string EndBone { get; set; } = string.Empty;
    public float Length { get; set; }
    public List<float[]> Vertices { get; set; } = new();
    public List<float[]> UV { get; set; } = new();
    public List<int> Triangles { get; set; } = new();
}

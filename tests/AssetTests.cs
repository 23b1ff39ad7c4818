/*
 * Checks that a damaged villager model or atlas is refused. Each Breaks entry spoils one field of
 * a freshly read model and expects Validate to throw InvalidDataException with exactly the paired
 * message. Each atlas fault is written into a temporary asset folder beside the shipped model,
 * after which the plug-in must log the reason and leave the player undressed with the original
 * skin on.
 */
using Player;
using static Torleto.VillagerCharacter.Tests.Host;

namespace Torleto.VillagerCharacter.Tests;

public class AssetTests
{
    public static readonly TheoryData<string, Action<ModelData>> Breaks = new()
    {
        { "人物模型版本或分组数量无效", model => model.Version = 2 },
        { "人物参考身高无效", model => model.SourceFootHeight = model.SourceHeadHeight - 0.4f },
        { "贴图必须是模型目录内的 PNG 文件", model => model.Texture = "../villager_atlas.png" },
        { "人物骨骼名称重复或无效", model => model.Parts[1].Bone = model.Parts[0].Bone },
        { "人物分组锚点无效", model => model.Parts[0].Anchor = new[] { 0f, 5f, 0f } },
        { "人物肢体参考长度无效", model => model.Parts[0].EndBone = "Tail" },
        { "人物网格数量无效", model => model.Parts[0].Triangles.RemoveAt(0) },
        { "人物顶点无效", model => model.Parts[0].Vertices[0] = new[] { float.NaN, 0f, 0f } },
        { "人物 UV 无效", model => model.Parts[0].UV[0] = new[] { 0f, 1.5f } },
        { "人物三角形索引越界", model => model.Parts[0].Triangles[0] = 8 },
        { "人物必须包含完整的头、身体和四肢", model => model.Parts.RemoveAt(0) },
    };

    [Theory, MemberData(nameof(Breaks))]
    public void ValidateRefusesABrokenCopy(string reason, Action<ModelData> breakModel)
    {
        // The model is read fresh for every case, so one case's damage never reaches the next.
        var model = ModelData.Read(Shipped("villager_model.json"));
        breakModel(model);
        Assert.Equal(reason, Assert.Throws<InvalidDataException>(model.Validate).Message);
    }

    [Theory]
    [InlineData(0, "人物贴图超过 4 MB")]
    [InlineData(1, "人物贴图不是有效 PNG")]
    [InlineData(2, "人物贴图尺寸超过限制")]
    [InlineData(3, "人物贴图解码失败")]
    public void StartRefusesABadAtlasAndLeavesPlayersUnchanged(int fault, string reason)
    {
        var png = File.ReadAllBytes(Shipped("villager_atlas.png"));
        // Fault 0 pads the PNG with 4 MiB of zeros; 1 has no PNG signature; 2 rewrites bytes 16 to
        // 19, the IHDR width after the 8-byte signature and 8-byte chunk head, to big-endian 4096;
        // 3 keeps only the signature plus the 25-byte IHDR chunk.
        var atlas = new[]
        {
            png.Concat(new byte[4 << 20]).ToArray(),
            new byte[40],
            png.Take(16).Concat(new byte[] { 0, 0, 16, 0 }).Concat(png.Skip(20)).ToArray(), // 4096 wide
            png.Take(33).ToArray(), // the signature and header chunk, with no image data
        }[fault];
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.Copy(Shipped("villager_model.json"), Path.Combine(folder, "villager_model.json"));
        File.WriteAllBytes(Path.Combine(folder, "villager_atlas.png"), atlas);
        Load();
        Plugin.AssetFolder = folder;
        var body = PlayerManager.Spawn(1, "Bo", false).BodyAnimator!;
        Run(1);
        Assert.Contains("[Error:TORLETO Brown Robe Villager] 人物皮肤未启用，原人物保持不变：System.IO.InvalidDataException: " + reason, Log.ToString());
        Assert.Empty(Parts(body));
        Assert.True(OriginalOn(body));
    }
}

/*
 * Entry point that binds the settings, locates the Assets folder beside the plugin assembly and
 * starts the character driver. The static fields stay null until Load runs, and CharacterDriver
 * reads them every frame, so Load must finish first.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using System.IO;

namespace Torleto.VillagerCharacter;

[BepInPlugin("torleto.gtfo.villager_character", "TORLETO Brown Robe Villager", "1.0.3")]
public sealed class Plugin : BasePlugin
{
    internal static ManualLogSource Logger = null!;
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<bool> IncludeLocal = null!;
    internal static ConfigEntry<string> Slots = null!;
    internal static ConfigEntry<UnityEngine.KeyCode> Toggle = null!;
    internal static string AssetFolder = string.Empty;

    public override void Load()
    {
        Logger = Log;
        AssetFolder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!, "Assets");
        // Defaults are: enabled, other players only, slots 0 to 3, and F6 as the toggle key.
        Enabled = Config.Bind("Appearance", "Enabled", true, "开启方块村民人物外观，仅改变本机显示。");
        IncludeLocal = Config.Bind("Appearance", "IncludeLocalPlayer", false, "是否替换本机玩家身体；关闭后只替换其他玩家，不处理大厅预览。");
        Slots = Config.Bind("Appearance", "PlayerSlots", "0,1,2,3", "需要替换的玩家槽位，从 0 开始，逗号分隔；默认覆盖本机看到的全部队友和机器人。");
        Toggle = Config.Bind("Hotkeys", "Toggle", UnityEngine.KeyCode.F6, "切换人物外观；关闭后恢复原身体渲染。");
        // The injected type must be registered with Il2Cpp before AddComponent can create it.
        ClassInjector.RegisterTypeInIl2Cpp<CharacterDriver>();
        AddComponent<CharacterDriver>();
        Log.LogInfo("棕袍方块村民 1.0.3 已载入：F6 开关；只替换任务内其他玩家，不处理本机和大厅预览。");
    }
}

// The host's part: players (slot 0 local) and a lobby bar, the plug-in loaded, frames run.
using CellMenu;
using Player;
using Torleto.VillagerCharacter;
using UnityEngine;

// Up to four names from the command line become players, each slot taken from its position, and
// only the first is the local player.
var agents = args.Take(4).Select((name, slot) => PlayerManager.Spawn(slot, name, slot == 0)).ToArray();
var bar = CM_PlayerLobbyBar.Spawn();
new Plugin().Load();
// Every Run steps 30 frames per second, so three seconds here are 90 frames.
Run(3, "after 3 s");
foreach (var step in new[] { "F6 pressed", "F6 pressed again" })
{
    // F6 is held for this one frame only, since the next Step replaces the set of pressed keys.
    Engine.Step(1 / 30f, KeyCode.F6);
    Report(step);
    Run(1, "1 s later");
}

void Run(float seconds, string step)
{
    for (var frame = 0; frame < seconds * 30; frame++) Engine.Step(1 / 30f);
    Report(step);
}

void Report(string step)
{
    Console.WriteLine("-- " + step);
    foreach (var (who, body) in agents.Select(agent => (agent.PlayerName, agent.BodyAnimator!)).Append(("lobby bar", bar.m_playerAnim!)))
    {
        var parts = body.GetComponentsInChildren<MeshFilter>(true);
        // These are the world heights of every vertex in the body's villager parts; with no parts
        // the span text stays empty.
        var ys = parts.SelectMany(part => part.sharedMesh!.vertices.Select(vertex => part.transform.TransformPoint(vertex).y)).ToArray();
        var span = ys.Length == 0 ? "" : $", parts y {ys.Min():0.00} to {ys.Max():0.00}";
        var original = body.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].enabled ? "on" : "off";
        Console.WriteLine($"{who,-10} villager parts {parts.Length,2}, original renderer {original}{span}, "
            + $"foot {body.GetBoneTransform(HumanBodyBones.LeftFoot)!.position.y:0.00}, head {body.GetBoneTransform(HumanBodyBones.Head)!.position.y:0.00}");
    }
}

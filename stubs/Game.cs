// Stand-in for the game's types the plug-in reads (Player, CellMenu) and for its spawning of a
// player or a lobby bar with a humanoid body.
using UnityEngine;

namespace Player
{
    public sealed class PlayerAgent : MonoBehaviour
    {
        public string PlayerName = string.Empty;
        public bool IsBeingDestroyed;
        public bool IsBeingDespawned;
        public Animator? BodyAnimator;
    }

    public sealed class PlayerManager
    {
        private readonly PlayerAgent?[] slots = new PlayerAgent?[4];
        private PlayerAgent? local;

        public static PlayerManager? Current { get; private set; }
        public PlayerAgent? GetPlayerAgentInSlot(int slot) => slots[slot];
        public static PlayerAgent? GetLocalPlayerAgent() => Current?.local;

        // The stand-in's own: a player joins a slot, two units along x per slot.
        public static PlayerAgent Spawn(int slot, string name, bool isLocal)
        {
            Current ??= new PlayerManager();
            var agent = new GameObject("Player " + name).AddComponent<PlayerAgent>();
            agent.transform.position = new Vector3(slot * 2, 0, 0);
            agent.PlayerName = name;
            agent.BodyAnimator = Humanoid.Spawn(agent.transform);
            Current.slots[slot] = agent;
            if (isLocal) Current.local = agent;
            return agent;
        }
    }

    internal static class Humanoid
    {
        // Fifteen bones named after their HumanBodyBones, feet at 0.1 and head at 1.7, and a skin.
        internal static Animator Spawn(Transform parent)
        {
            var body = new GameObject("Body");
            body.transform.SetParent(parent, false);
            var animator = body.AddComponent<Animator>();
            // Unity's Animator.isHuman is read-only and comes from the avatar; this stub sets it
            // as a field.
            animator.isHuman = true;
            Transform Bone(Transform under, string name, float x, float y)
            {
                var bone = new GameObject(name).transform;
                bone.SetParent(body.transform, false);
                bone.localPosition = new Vector3(x, y, 0);
                bone.SetParent(under, true);
                return bone;
            }
            var hips = Bone(body.transform, "Hips", 0, 0.95f);
            var chest = Bone(hips, "Chest", 0, 1.3f);
            Bone(chest, "Head", 0, 1.7f);
            foreach (var (side, x) in new[] { ("Left", -1f), ("Right", 1f) })
            {
                Bone(Bone(Bone(hips, side + "UpperLeg", 0.1f * x, 0.9f), side + "LowerLeg", 0.1f * x, 0.52f), side + "Foot", 0.1f * x, 0.1f);
                Bone(Bone(Bone(chest, side + "UpperArm", 0.2f * x, 1.45f), side + "LowerArm", 0.2f * x, 1.15f), side + "Hand", 0.2f * x, 0.88f);
            }
            Bone(body.transform, "Skin", 0, 0).gameObject.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh();
            return animator;
        }
    }
}

namespace CellMenu
{
    public sealed class CM_PlayerLobbyBar : MonoBehaviour
    {
        public Animator? m_playerAnim;
        public SkinnedMeshRenderer[]? m_playerModelRenderers;
        public Transform? m_playerModelAlign;

        // The stand-in's own, ten units along z.
        public static CM_PlayerLobbyBar Spawn()
        {
            var bar = new GameObject("Lobby Bar").AddComponent<CM_PlayerLobbyBar>();
            bar.transform.position = new Vector3(0, 0, 10);
            bar.m_playerModelAlign = bar.transform;
            bar.m_playerAnim = Player.Humanoid.Spawn(bar.transform);
            bar.m_playerModelRenderers = bar.m_playerAnim.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            return bar;
        }
    }
}

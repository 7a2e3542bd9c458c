// Stand-in for the game: its players, round, network manager, HUD, quick menu, suits, dead bodies
// and terminal, with the host actions that a player's play sets off. Methods that the plugins
// patch are kept from inlining so that a patch is never bypassed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Steamworks.Data;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelLOD1;
        public SkinnedMeshRenderer thisPlayerModelLOD2;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public StartOfRound playersManager;
        public QuickMenuManager quickMenuManager;
        public DeadBodyInfo deadBody;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool inSpecialMenu;
        public bool isPlayerDead;
        public bool performingEmote;
        public float insanityLevel;
        public float maxInsanityLevel = 50;
        public ulong actualClientId;
        public ulong playerSteamId;
        public int currentSuitID;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            playersManager = StartOfRound.Instance;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            // The game's own per-frame work (movement, input, animation) is driven by the host here.
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            // The game drops its references to the player elsewhere; nothing to undo here.
        }

        /// <summary>
        /// Shows or hides the player's body; the local arms only when asked.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false)
        {
            foreach (var renderer in playerObject.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer != thisPlayerModelArms)
                {
                    renderer.enabled = enable;
                }
            }
            if (disableLocalArms)
            {
                thisPlayerModelArms.enabled = false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnPlayerAnimation()
        {
            DisablePlayerModel(gameObject, true);
        }

        /// <summary>
        /// Makes the corpse: a body mesh and the player's rig, where the player stands.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnDeadBody(int playerId, int causeOfDeath, PlayerControllerB deadPlayerController)
        {
            var corpse = new GameObject("PlayerRagdoll");
            corpse.transform.SetPositionAndRotation(deadPlayerController.transform.position, deadPlayerController.transform.rotation);
            var mesh = new GameObject("BodyMesh").AddComponent<SkinnedMeshRenderer>();
            mesh.transform.SetParent(corpse.transform, false);
            mesh.sharedMaterial = deadPlayerController.thisPlayerModel.sharedMaterial;
            Rig.Build(corpse.transform, "metarig", Rig.Body);
            var info = corpse.AddComponent<DeadBodyInfo>();
            info.playerScript = deadPlayerController;
            info.causeOfDeath = (CauseOfDeath)causeOfDeath;
            deadPlayerController.deadBody = info;
            StartOfRound.RoundObjects.Add(corpse);
        }

        /// <summary>
        /// Host action: the player dies of a cause.
        /// </summary>
        public void KillPlayer(CauseOfDeath causeOfDeath)
        {
            isPlayerDead = true;
            DisablePlayerModel(gameObject);
            SpawnDeadBody(Array.IndexOf(playersManager.allPlayerScripts, this), (int)causeOfDeath, this);
        }

        /// <summary>
        /// Host action: the player comes back at the start of the next round; the corpse goes away.
        /// </summary>
        public void Revive()
        {
            isPlayerDead = false;
            if (deadBody)
            {
                Object.Destroy(deadBody.gameObject);
            }
            deadBody = null;
            DisablePlayerModel(gameObject, true);
        }
    }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        /// <summary>
        /// A plain field in this stub, so setting it raises no value-changed event, unlike
        /// TextMeshPro's text property.
        /// </summary>
        public string text = "";

        /// <summary>
        /// Does nothing in this stub, while TextMeshPro gives the field input focus here.
        /// </summary>
        public void ActivateInputField()
        {
        }
    }
}

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Suffocation,
    Mauling,
    Drowning,
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public bool disableSteam;

    private void Awake() => Instance = this;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    private void Awake() => Instance = this;

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        // Only logs the header and body, and ignores the warning flag, the save flag and the prefs
        // key, where the game shows a tip box on the HUD.
        Debug.Log($"Tip: {headerText} / {bodyText}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevelOfPlayer(PlayerControllerB playerScript, int playerLevelIndex, bool hasBeta)
    {
    }

    /// <summary>
    /// A texture of a Steam image; the image's rows run from the top, a texture's from the bottom.
    /// </summary>
    public static Texture2D GetTextureFromImage(Image? image)
    {
        if (!image.HasValue)
        {
            return null;
        }
        var value = image.Value;
        int width = (int)value.Width, height = (int)value.Height;
        var pixels = new Color[width * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var i = ((height - 1 - y) * width + x) * 4;
                pixels[y * width + x] = new Color(value.Data[i] / 255f, value.Data[i + 1] / 255f, value.Data[i + 2] / 255f, value.Data[i + 3] / 255f);
            }
        }
        var texture = new Texture2D(width, height);
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddUserToPlayerList(ulong steamId, string playerName, int playerObjectId)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveUserFromPlayerList(int playerObjectId)
    {
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public CauseOfDeath causeOfDeath;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        GetComponentInChildren<SkinnedMeshRenderer>().enabled = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeMesh(Mesh changeMesh)
    {
        GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh = changeMesh;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (playerScript && playerScript.deadBody == this)
        {
            playerScript.deadBody = null;
        }
    }
}

public class UnlockableItem
{
    public Material suitMaterial;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new();
}

public class UnlockableSuit : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchSuitForPlayer(PlayerControllerB player, int suitID, bool playAudio = true)
    {
        player.currentSuitID = suitID;
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public string terminalEvent = "";
    public int maxCharactersToType = 25;
}

public class Terminal : MonoBehaviour
{
    public TMP_InputField screenText;
    public int textAdded;
    public bool terminalInUse;
    public TerminalNode currentNode;

    /// <summary>
    /// Host action: the local player walks up to the terminal.
    /// </summary>
    public void BeginUsingTerminal()
    {
        terminalInUse = true;
        GameNetworkManager.Instance.localPlayerController.inTerminalMenu = true;
        screenText.text = "";
        textAdded = 0;
    }

    /// <summary>
    /// Host action: the player types text after what the screen shows.
    /// </summary>
    public void Type(string typed)
    {
        screenText.text += typed;
        textAdded += typed.Length;
    }

    /// <summary>
    /// Enter: the game answers any word with a node of its own.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSubmit()
    {
        var typed = screenText.text.Substring(screenText.text.Length - textAdded).Trim();
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = $"[No command called \"{typed}\"]\n\n";
        LoadNewNode(node);
    }

    public void LoadNewNode(TerminalNode node)
    {
        screenText.text = (node.clearPreviousText ? "" : screenText.text + "\n\n") + node.displayText;
        textAdded = 0;
        currentNode = node;
    }
}

public class StartOfRound : MonoBehaviour
{
    internal static readonly List<GameObject> RoundObjects = new();

    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public UnlockablesList unlockablesList;
    public float fearLevel;

    private void Awake() => Instance = this;

    /// <summary>
    /// Host action: ends any earlier round and starts one with the local player first, then the
    /// others. As host this process is the server; otherwise it has joined as a client.
    /// </summary>
    public static StartOfRound Begin(int players, bool asHost = true)
    {
        foreach (var old in RoundObjects)
        {
            Object.Destroy(old);
        }
        RoundObjects.Clear();
        NetworkManager.Singleton = new NetworkManager { IsServer = asHost, LocalClientId = 0 };

        var systems = new GameObject("Systems");
        RoundObjects.Add(systems);
        var network = systems.AddComponent<GameNetworkManager>();
        var round = systems.AddComponent<StartOfRound>();
        systems.AddComponent<HUDManager>();
        var quickMenu = systems.AddComponent<QuickMenuManager>();
        var terminal = systems.AddComponent<Terminal>();
        terminal.screenText = systems.AddComponent<TMP_InputField>();

        round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        foreach (var (suit, colour) in new[] { ("Orange suit", new Color(1, 0.5f, 0)), ("Green suit", new Color(0, 0.6f, 0.2f)), ("Purple suit", new Color(0.5f, 0, 0.7f)) })
        {
            var texture = new Texture2D(4, 4) { name = suit };
            texture.SetPixels(Enumerable.Repeat(colour, 16).ToArray());
            var material = new Material(Shader.Find("HDRP/Lit")) { name = suit, mainTexture = texture };
            round.unlockablesList.unlockables.Add(new UnlockableItem { suitMaterial = material });
        }

        round.allPlayerScripts = Enumerable.Range(0, players).Select(i => BuildPlayer(i, round, quickMenu)).ToArray();
        network.localPlayerController = round.allPlayerScripts[0];
        for (var i = 0; i < players; i++)
        {
            var player = round.allPlayerScripts[i];
            player.GetComponent<NetworkObject>().SpawnWithOwnership(player.actualClientId);
            quickMenu.AddUserToPlayerList(player.playerSteamId, player.name, i);
        }
        return round;
    }

    private static PlayerControllerB BuildPlayer(int index, StartOfRound round, QuickMenuManager quickMenu)
    {
        var root = new GameObject("Player" + index);
        RoundObjects.Add(root);
        root.transform.position = new Vector3(index * 2, 0, 0);
        root.AddComponent<NetworkObject>();
        var player = root.AddComponent<PlayerControllerB>();
        player.actualClientId = (ulong)index;
        player.playerSteamId = 76561198000000001UL + (ulong)index;
        player.playersManager = round;
        player.quickMenuManager = quickMenu;

        var body = new GameObject("ScavengerModel");
        body.transform.SetParent(root.transform, false);
        body.AddComponent<LODGroup>();
        player.playerBodyAnimator = body.AddComponent<Animator>();
        var material = new Material(Shader.Find("HDRP/Lit")) { name = "ScavengerSuit" };
        var lods = new[] { "LOD1", "LOD2", "LOD3" }.Select(lod =>
        {
            var renderer = new GameObject(lod) { layer = 3 }.AddComponent<SkinnedMeshRenderer>();
            renderer.transform.SetParent(body.transform, false);
            renderer.sharedMaterial = material;
            return renderer;
        }).ToArray();
        var rig = Rig.Build(body.transform, "metarig", Rig.Body);
        foreach (var lod in lods)
        {
            lod.bones = rig.GetComponentsInChildren<Transform>(true);
        }
        (player.thisPlayerModel, player.thisPlayerModelLOD1, player.thisPlayerModelLOD2) = (lods[0], lods[1], lods[2]);

        var arms = new GameObject("ScavengerModelArmsOnly") { layer = 30 }.AddComponent<SkinnedMeshRenderer>();
        arms.transform.SetParent(root.transform, false);
        arms.bones = Rig.Build(arms.transform, "ArmsRig", Rig.Arms).GetComponentsInChildren<Transform>(true);
        player.thisPlayerModelArms = arms;

        player.gameplayCamera = new GameObject("MainCamera").AddComponent<Camera>();
        player.gameplayCamera.transform.SetParent(root.transform, false);
        player.gameplayCamera.cullingMask = ~(1 << 23);
        return player;
    }
}

/// <summary>
/// The bones of a player's rig, each with its parent and its offset from it.
/// </summary>
internal static class Rig
{
    internal static readonly (string Name, string Parent, Vector3 Offset)[] Body = new (string, string, Vector3)[]
    {
        ("spine", null, new Vector3(0, 1, 0)),
        ("spine.001", "spine", new Vector3(0, 0.2f, 0)),
        ("spine.003", "spine.001", new Vector3(0, 0.3f, 0)),
        ("spine.004", "spine.003", new Vector3(0, 0.3f, 0)),
        ("spine.004_end", "spine.004", new Vector3(0, 0.2f, 0)),
    }.Concat(Side("L", -1)).Concat(Side("R", 1)).ToArray();

    internal static readonly (string Name, string Parent, Vector3 Offset)[] Arms = Body.Where(b => b.Name == "spine.003" || b.Parent != null && !b.Name.StartsWith("spine") && !IsLeg(b.Name))
        .Select(b => b.Name == "spine.003" ? (b.Name, null, new Vector3(0, 1.5f, 0)) : b).ToArray();

    private static bool IsLeg(string name) => name.StartsWith("thigh") || name.StartsWith("shin") || name.StartsWith("foot") || name.StartsWith("toe");

    private static IEnumerable<(string, string, Vector3)> Side(string side, float x) => new[]
    {
        ("shoulder." + side, "spine.003", new Vector3(0.1f * x, 0.2f, 0)),
        ("arm." + side + "_upper", "shoulder." + side, new Vector3(0.2f * x, 0, 0)),
        ("arm." + side + "_lower", "arm." + side + "_upper", new Vector3(0.3f * x, 0, 0)),
        ("hand." + side, "arm." + side + "_lower", new Vector3(0.3f * x, 0, 0)),
        ("finger1." + side, "hand." + side, new Vector3(0.05f * x, 0, 0.05f)),
        ("finger2." + side, "hand." + side, new Vector3(0.1f * x, 0, 0.02f)),
        ("finger3." + side, "hand." + side, new Vector3(0.1f * x, 0, -0.02f)),
        ("finger3." + side + ".001", "finger3." + side, new Vector3(0.05f * x, 0, 0)),
        ("thigh." + side, "spine", new Vector3(0.1f * x, -0.1f, 0)),
        ("shin." + side, "thigh." + side, new Vector3(0, -0.45f, 0)),
        ("foot." + side, "shin." + side, new Vector3(0, -0.45f, 0)),
        ("toe." + side, "foot." + side, new Vector3(0, -0.05f, 0.15f)),
    };

    /// <summary>
    /// Builds the bones under a new root object; a bone with no parent hangs from the root.
    /// </summary>
    internal static Transform Build(Transform parent, string rootName, (string Name, string Parent, Vector3 Offset)[] bones)
    {
        var root = new GameObject(rootName).transform;
        root.SetParent(parent, false);
        var made = new Dictionary<string, Transform>();
        foreach (var (name, boneParent, offset) in bones)
        {
            var bone = new GameObject(name).transform;
            bone.SetParent(boneParent is null ? root : made[boneParent], false);
            bone.localPosition = offset;
            made[name] = bone;
        }
        return root;
    }
}

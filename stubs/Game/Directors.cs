// Stand-in for the game's directors and helpers (GameDirector, GameManager, SemiFunc, input, stats, HUD text, sounds), as the plug-in calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;

public enum InputKey { Jump, Grab, Crouch, Interact }

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake() => instance = this;
}

public static class GameManager
{
    public static bool Multiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
}

/// <summary>Keys the host presses for one frame.</summary>
public class InputManager : MonoBehaviour
{
    private static readonly Dictionary<InputKey, int> Pressed = new Dictionary<InputKey, int>();

    private static readonly Dictionary<InputKey, string> Names = new Dictionary<InputKey, string>
    {
        { InputKey.Jump, "space" }, { InputKey.Grab, "mouse 0" }, { InputKey.Crouch, "ctrl" }, { InputKey.Interact, "e" },
    };

    /// <summary>The key counts as pressed down during the next frame.</summary>
    public static void Press(InputKey key) => Pressed[key] = Time.frameCount + 1;

    /// <summary>
    /// Only keys passed to Press count here, each for exactly one frame, while the game reads the
    /// player's actual keyboard and mouse input.
    /// </summary>
    internal static bool Down(InputKey key) => Pressed.TryGetValue(key, out int frame) && frame == Time.frameCount;

    internal static string KeyName(InputKey key) => Names[key];
}

public static class SemiFunc
{
    public enum itemType { item_upgrade, power_crystal, cart, pocket_cart, cart_cannon, grenade, mine, melee, gun, drone, orb, tracker, healthPack }

    public enum itemVolume { small, medium, large, large_wide, large_high, upgrade, healthPack, power_crystal }

    public static bool IsMultiplayer() => GameManager.Multiplayer();

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    /// <summary>An RPC only the master client may send: always true in single player.</summary>
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || (info.Sender != null && info.Sender.IsMasterClient);

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID)
    {
        if (GameDirector.instance == null) return null;
        return GameDirector.instance.PlayerList.FirstOrDefault(p => p != null && p.photonView != null && p.photonView.ViewID == photonID);
    }

    public static int EnemyGetIndex(Enemy enemy)
    {
        if (enemy == null || EnemyDirector.instance == null) return -1;
        return EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.EnemyParent);
    }

    /// <summary>Places a spawning enemy: at its first spawn point the first time, later at a level point away from players.</summary>
    public static bool EnemySpawn(Enemy enemy)
    {
        EnemyParent parent = enemy.EnemyParent;
        if (parent == null) return false;
        if (!parent.firstSpawnPointUsed)
        {
            parent.firstSpawnPointUsed = true;
            enemy.EnemyTeleported(parent.transform.position);
            return true;
        }
        LevelPoint point = LevelPointGetPlayerDistance(parent.transform.position, 10f, 999f, false);
        enemy.EnemyTeleported(point != null ? point.transform.position : parent.transform.position);
        return true;
    }

    public static bool EnemySpawnIdlePause() => EnemyDirector.instance != null && EnemyDirector.instance.spawnIdlePauseTimer > 0f;

    public static bool EnemyForceLeave(Enemy enemy) => enemy != null && enemy.EnemyParent != null && enemy.EnemyParent.forceLeave;

    public static void EnemyLeaveStart(Enemy enemy)
    {
        if (enemy != null && enemy.EnemyParent != null) enemy.EnemyParent.forceLeave = false;
    }

    private static IEnumerable<LevelPoint> Points() =>
        LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints.Where(p => p != null) : Enumerable.Empty<LevelPoint>();

    private static float PlayerDistance(Vector3 position)
    {
        if (GameDirector.instance == null) return float.MaxValue;
        float best = float.MaxValue;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (player != null && !player.isDisabled) best = Mathf.Min(best, Vector3.Distance(position, player.transform.position));
        }
        return best;
    }

    private static LevelPoint Pick(List<LevelPoint> points) => points.Count == 0 ? null : points[Random.Range(0, points.Count)];

    /// <summary>A random level point between the distances from the position.</summary>
    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        return Pick(Points().Where(p =>
        {
            float d = Vector3.Distance(position, p.transform.position);
            return d >= minDistance && d <= maxDistance;
        }).ToList());
    }

    /// <summary>A random level point whose nearest player is between the distances.</summary>
    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoomOnly)
    {
        return Pick(Points().Where(p =>
        {
            float d = PlayerDistance(p.transform.position);
            return d >= minDistance && d <= maxDistance && (!startRoomOnly || p.Truck);
        }).ToList());
    }

    /// <summary>The level point furthest from the players, at least minDistance from the position.</summary>
    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance)
    {
        return Points().Where(p => Vector3.Distance(position, p.transform.position) >= minDistance)
            .OrderByDescending(p => PlayerDistance(p.transform.position)).FirstOrDefault();
    }

    public static bool InputDown(InputKey key) => InputManager.Down(key);

    /// <summary>Replaces input tags such as [jump] with the key's name between the prefix and suffix.</summary>
    public static string InputDisplayReplaceTags(string text, string prefix, string suffix)
    {
        foreach (InputKey key in Enum.GetValues(typeof(InputKey)))
        {
            text = text.Replace("[" + key.ToString().ToLowerInvariant() + "]", prefix + InputManager.KeyName(key) + suffix);
        }
        return text;
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public string saveFileCurrent = "";
    public Dictionary<string, int> playerUpgradeStrength = new Dictionary<string, int>();

    private void Awake() => instance = this;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<GameObject> extractionPointList = new List<GameObject>();

    private void Awake() => instance = this;
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new List<ValuableObject>();

    private void Awake() => instance = this;
}

/// <summary>The HUD line that shows item and hint text for a while.</summary>
public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    public string messageText = "";
    public float messageTimer;

    private void Awake() => instance = this;

    public void ItemInfoText(ItemAttributes _itemAttributes, string message, bool enemy = false)
    {
        messageText = message;
        messageTimer = 0.2f;
    }

    private void Update()
    {
        if (messageTimer <= 0f) return;
        messageTimer -= Time.deltaTime;
        if (messageTimer <= 0f) messageText = "";
    }
}

/// <summary>The game view image on the HUD canvas.</summary>
public class RenderTextureMain : MonoBehaviour
{
    public static RenderTextureMain instance;

    private void Awake() => instance = this;
}

public class AudioManager : MonoBehaviour
{
    public enum AudioType { SFX, MaterialImpact, Footstep, Ambience, Music }

    public static AudioManager instance;

    private void Awake() => instance = this;
}

/// <summary>A game sound: plays one of its clips through a new AudioSource at a spot.</summary>
[Serializable]
public class Sound
{
    public AudioManager.AudioType Type;
    public AudioClip[] Sounds;
    public float Volume = 0.5f;
    public float VolumeRandom;
    public float Pitch = 1f;
    public float PitchRandom;
    public float SpatialBlend = 1f;
    public float Doppler = 1f;
    public float ReverbMix = 1f;
    public float FalloffMultiplier = 1f;
    public float OffscreenVolume = 1f;
    public float OffscreenFalloff = 1f;

    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f,
        float offscreenFalloffMultiplier = 1f)
    {
        if (Sounds == null || Sounds.Length == 0) return null;
        AudioClip clip = Sounds[Random.Range(0, Sounds.Length)];
        if (clip == null) return null;
        GameObject go = new GameObject("Sound " + clip.name);
        go.transform.position = position;
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = (Volume + Random.Range(-VolumeRandom, VolumeRandom)) * volumeMultiplier;
        source.pitch = Pitch + Random.Range(-PitchRandom, PitchRandom);
        source.spatialBlend = SpatialBlend;
        source.Play();
        UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.01f, source.pitch) + 0.1f);
        return source;
    }
}

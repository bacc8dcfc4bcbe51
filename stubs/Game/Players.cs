// Stand-in for the game's player classes (PlayerAvatar and its parts, the grabber), as the plug-in calls them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player.</summary>
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public string playerName = "Player";
    public string steamID = "";
    public bool isLocal;
    public bool isDisabled;
    public bool deadSet;
    public bool isCrouching;
    public bool isCrawling;
    public PlayerTumble tumble;
    public PlayerHealth playerHealth;
    public PlayerDeathHead playerDeathHead;
    public PhysGrabber physGrabber;
    public PlayerAvatarCollision playerAvatarCollision;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerVoiceChat voiceChat;
    public PlayerLocalCamera localCamera;

    public bool isTumbling => tumble != null && tumble.isTumbling;

    private void Awake()
    {
        if (isLocal) instance = this;
    }

    /// <summary>Forgets the fall so far; the stand-in level deals no fall damage.</summary>
    public void FallDamageResetSet(float time) { }

    /// <summary>A mashing player inside something shakes free a little.</summary>
    public void TumbleBreakFree()
    {
        if (tumble != null && tumble.isTumbling) tumble.TumbleOverrideTime(0.5f);
    }

    /// <summary>Health ran out: the player is gone and the death head drops where they were.</summary>
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        if (tumble != null) tumble.TumbleSet(false, false, false);
        if (playerDeathHead != null)
        {
            playerDeathHead.transform.position = transform.position + Vector3.up * 1f;
            playerDeathHead.gameObject.SetActive(true);
            playerDeathHead.triggered = true;
        }
    }

    /// <summary>Back to life where the death head is.</summary>
    public void Revive(bool _revivedByTruck)
    {
        if (!deadSet) return;
        if (playerDeathHead != null)
        {
            transform.position = playerDeathHead.transform.position;
            playerDeathHead.triggered = false;
            playerDeathHead.gameObject.SetActive(false);
        }
        deadSet = false;
        isDisabled = false;
        if (playerHealth != null) playerHealth.health = 25;
    }

    private void Update()
    {
        if (tumble != null && tumble.isTumbling) transform.position = tumble.rb.position + Vector3.down * 0.5f;
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    private void Awake() => instance = this;
}

public class PlayerAvatarCollision : MonoBehaviour
{
    public CapsuleCollider Collider;
}

public class PlayerAvatarVisuals : MonoBehaviour { }

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public class PlayerVoiceChat : MonoBehaviour
{
    public AudioLowPassLogic lowPassLogic;
    public AudioLowPassLogic lowPassLogicTTS;
}

/// <summary>Sets its voice source's volume and low-pass cutoff every frame.</summary>
public class AudioLowPassLogic : MonoBehaviour
{
    public float Volume = 1f;
    public float CutoffFrequency = 22000f;

    private void Update()
    {
        AudioLowPassFilter filter = GetComponent<AudioLowPassFilter>();
        if (filter != null) filter.cutoffFrequency = CutoffFrequency;
        AudioSource source = GetComponent<AudioSource>();
        if (source != null) source.volume = Volume;
    }
}

/// <summary>The player's ragdoll: while tumbling the player is a physics body the avatar follows.</summary>
public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public bool isTumbling;

    private float _overrideTime;

    public void TumbleSet(bool _isTumbling, bool _playerInput, bool _enemyHurt = false)
    {
        if (isTumbling == _isTumbling) return;
        isTumbling = _isTumbling;
        if (_isTumbling)
        {
            rb.position = playerAvatar.transform.position + Vector3.up * 0.5f;
            rb.linearVelocity = Vector3.zero;
        }
    }

    public void TumbleOverrideTime(float time) => _overrideTime = Mathf.Max(_overrideTime, time);

    public void TumbleForce(Vector3 force) => rb.AddForce(force, ForceMode.Impulse);

    public void TumbleTorque(Vector3 torque) => rb.AddTorque(torque, ForceMode.Impulse);

    /// <summary>The tumbling body can't hurt enemies for a while; in the stand-in a tumble hurts nobody.</summary>
    public void OverrideEnemyHurt(float time) { }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (_overrideTime > 0f)
        {
            _overrideTime -= dt;
            return;
        }
        if (isTumbling && rb.linearVelocity.magnitude < 0.5f) TumbleSet(false, false);
    }
}

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public int health = 100;

    private float _invincible;

    public void InvincibleSet(float time) => _invincible = Mathf.Max(_invincible, time);

    private void Update()
    {
        if (_invincible > 0f) _invincible -= Time.deltaTime;
    }

    /// <summary>Takes health; the player dies at 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByPlayer = false)
    {
        if (_invincible > 0f || damage <= 0 || playerAvatar.deadSet) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0) playerAvatar.PlayerDeath(enemyIndex);
    }
}

/// <summary>The head a dead player leaves; taken to an extraction point it revives them.</summary>
public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public bool triggered;
    public bool inExtractionPoint;

    private void Update()
    {
        inExtractionPoint = ExtractionPoint.SwitchedOnAt(transform.position) != null;
        if (triggered && inExtractionPoint && SemiFunc.IsMasterClientOrSingleplayer()) Revive();
    }

    /// <summary>Revives the head's player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Revive()
    {
        if (playerAvatar != null) playerAvatar.Revive(false);
    }
}

/// <summary>A player's grabber: a ray from its camera that grabs physics objects in range; stronger with the player's strength upgrades.</summary>
public class PhysGrabber : MonoBehaviour
{
    /// <summary>The local player's grabber.</summary>
    public static PhysGrabber instance;

    public PlayerAvatar playerAvatar;
    public bool isLocal;
    public LayerMask mask;
    public float grabRange = 4f;
    public float forceMax = 6f;
    public float grabStrength = 1f;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;

    private float _grabDisabled;
    private int _strengthUpgrades;

    private void Awake()
    {
        if (isLocal) instance = this;
        mask = LayerMask.GetMask("Default", "PhysGrabObject", "StaticGrabObject");
    }

    private void Update()
    {
        if (_grabDisabled > 0f) _grabDisabled -= Time.deltaTime;
        // 1 + 0.2 per upgrade StatsManager records for the player, set when that count changes, so a host may set it too.
        int upgrades = 0;
        if (StatsManager.instance != null && playerAvatar != null) StatsManager.instance.playerUpgradeStrength.TryGetValue(playerAvatar.steamID, out upgrades);
        if (upgrades != _strengthUpgrades)
        {
            _strengthUpgrades = upgrades;
            grabStrength = 1f + 0.2f * upgrades;
        }
        if (grabbed && (grabbedPhysGrabObject == null || grabbedPhysGrabObject.GrabDisabled)) ReleaseObject(-1, 0.1f);
        if (isLocal) RayCheck(SemiFunc.InputDown(InputKey.Grab));
    }

    /// <summary>The ray from the camera; with _grab (a Grab press) it grabs the PhysGrabObject it hits within range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RayCheck(bool _grab)
    {
        if (playerAvatar == null || playerAvatar.localCamera == null) return;
        Transform cam = playerAvatar.localCamera.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, grabRange, mask, QueryTriggerInteraction.Ignore)) return;
        if (!_grab || grabbed || _grabDisabled > 0f) return;
        PhysGrabObject target = hit.collider.GetComponentInParent<PhysGrabObject>();
        if (target == null || target.GrabDisabled) return;
        grabbed = true;
        grabbedPhysGrabObject = target;
        target.GrabStarted(this);
    }

    public void ReleaseObject(int photonViewID, float disableTimer = 0.1f)
    {
        if (grabbedPhysGrabObject != null) grabbedPhysGrabObject.GrabEnded(this);
        grabbed = false;
        grabbedPhysGrabObject = null;
        _grabDisabled = disableTimer;
    }
}

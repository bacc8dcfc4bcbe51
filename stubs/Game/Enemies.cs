// Stand-in for the game's enemy classes (Enemy, EnemyParent, EnemyDirector and the enemy parts), as the plug-in calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Random = UnityEngine.Random;

public class RarityPreset : ScriptableObject { }

public class GrabForce : ScriptableObject
{
    public float amount;
}

/// <summary>A reference to a registered network prefab.</summary>
public class PrefabRef
{
    public string PrefabName;
    public string ResourcePath;
    public GameObject Prefab;
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public RarityPreset rarityPreset;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public List<string> debugNoVision = new List<string>();
    /// <summary>The enemies picked for this level.</summary>
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    public float spawnIdlePauseTimer;

    private void Awake() => instance = this;

    private void Update()
    {
        if (spawnIdlePauseTimer > 0f) spawnIdlePauseTimer -= Time.deltaTime;
    }

    /// <summary>Picks one of the level's enemies from the list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickEnemies(List<EnemySetup> _enemiesList)
    {
        if (_enemiesList == null || _enemiesList.Count == 0) return;
        enemyList.Add(_enemiesList[Random.Range(0, _enemiesList.Count)]);
    }

    /// <summary>A noise at a position: every spawned enemy within the radius investigates it.</summary>
    public void SetInvestigate(Vector3 position, float radius)
    {
        foreach (EnemyParent parent in enemiesSpawned.ToArray())
        {
            if (parent == null || !parent.Spawned || parent.Enemy == null) continue;
            EnemyStateInvestigate investigate = parent.Enemy.StateInvestigate;
            if (investigate != null && Vector3.Distance(parent.Enemy.transform.position, position) <= radius) investigate.Set(position);
        }
    }
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public string enemyName = "Enemy";
    public Difficulty difficulty;
    public GameObject EnableObject;
    public Enemy Enemy;
    public float SpawnedTimeMin = 200f;
    public float SpawnedTimeMax = 300f;
    public float DespawnedTimeMin = 30f;
    public float DespawnedTimeMax = 60f;

    public bool Spawned;
    public float SpawnedTimer;
    public float DespawnedTimer;
    public bool firstSpawnPointUsed;
    /// <summary>Set when the game wants this enemy to leave the players alone.</summary>
    public bool forceLeave;

    private void Awake()
    {
        if (EnemyDirector.instance != null && !EnemyDirector.instance.enemiesSpawned.Contains(this))
            EnemyDirector.instance.enemiesSpawned.Add(this);
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (Spawned)
        {
            SpawnedTimer -= Time.deltaTime;
            if (SpawnedTimer <= 0f) Despawn();
        }
        else
        {
            DespawnedTimer -= Time.deltaTime;
            if (DespawnedTimer <= 0f) Spawn();
        }
    }

    public void SpawnedTimerSet(float time) => SpawnedTimer = time;

    /// <summary>Brings the enemy in: its parts wake up at a spawn spot and the spawn event fires.</summary>
    public void Spawn()
    {
        Spawned = true;
        SpawnedTimer = Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        if (Enemy != null && Enemy.Health != null) Enemy.Health.healthCurrent = Enemy.Health.health;
        EnableObject.SetActive(true);
        EnemyStateSpawn spawn = Enemy != null ? Enemy.GetComponent<EnemyStateSpawn>() : null;
        if (spawn != null) spawn.OnSpawn.Invoke();
    }

    public void Despawn()
    {
        Spawned = false;
        DespawnedTimer = Random.Range(DespawnedTimeMin, DespawnedTimeMax);
        EnableObject.SetActive(false);
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyRigidbody Rigidbody;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyVision Vision;
    public EnemyStateInvestigate StateInvestigate;
    public EnemyHealth Health;
    public EnemyGrounded Grounded;
    public EnemyJump Jump;
    public bool HasGrounded;
    public bool HasJump;
    public float stunTimer;

    private void Update()
    {
        if (stunTimer > 0f) stunTimer -= Time.deltaTime;
    }

    public bool IsStunned() => stunTimer > 0f;

    /// <summary>Moves the agent and the body to the position at once.</summary>
    public void EnemyTeleported(Vector3 position)
    {
        if (NavMeshAgent != null) NavMeshAgent.Warp(position, false);
        else transform.position = position;
        if (Rigidbody != null) Rigidbody.Teleport();
    }
}

/// <summary>The enemy's physical body: follows the enemy's agent unless following is disabled.</summary>
public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public GrabForce grabForceNeeded;
    public Transform followTarget;
    public float customGravity = 5f;
    public float followSpeed = 10f;
    public float warpDistance = 3f;
    public float notMovingTimer;
    public float stunMassOverrideMultiplier = 1f;
    /// <summary>A frozen body doesn't move or animate.</summary>
    public bool frozen;

    public Vector3 velocity => rb.linearVelocity;

    private float _followPositionDisabled;
    private float _followRotationDisabled;
    private float _warpDisabled;
    private float _customGravityDisabled;

    public void DisableFollowPosition(float time, float resetSpeed) => _followPositionDisabled = Mathf.Max(_followPositionDisabled, time);
    public void DisableFollowRotation(float time, float resetSpeed) => _followRotationDisabled = Mathf.Max(_followRotationDisabled, time);
    public void WarpDisable(float time) => _warpDisabled = Mathf.Max(_warpDisabled, time);
    public void DeactivateCustomGravity(float time) => _customGravityDisabled = Mathf.Max(_customGravityDisabled, time);

    public void StuckReset() => notMovingTimer = 0f;

    internal void Teleport()
    {
        if (followTarget == null) return;
        rb.position = followTarget.position;
        rb.linearVelocity = Vector3.zero;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        notMovingTimer = rb.linearVelocity.magnitude < 0.1f ? notMovingTimer + dt : 0f;
        if (enemy != null && grabForceNeeded != null && physGrabObject != null && physGrabObject.playerGrabbing.Count > 0)
        {
            float pull = physGrabObject.playerGrabbing.Where(g => g != null).Sum(g => g.forceMax * g.grabStrength);
            if (pull >= grabForceNeeded.amount) enemy.stunTimer = Mathf.Max(enemy.stunTimer, 0.5f);
        }
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        _followPositionDisabled -= dt;
        _followRotationDisabled -= dt;
        _warpDisabled -= dt;
        _customGravityDisabled -= dt;
        if (rb == null || followTarget == null) return;
        if (_customGravityDisabled <= 0f && rb.useGravity) rb.AddForce(Vector3.down * customGravity, ForceMode.Force);
        bool grabbed = physGrabObject != null && physGrabObject.playerGrabbing.Count > 0;
        if (_followPositionDisabled > 0f || grabbed || (enemy != null && enemy.IsStunned())) return;
        Vector3 offset = followTarget.position - rb.position;
        if (_warpDisabled <= 0f && offset.magnitude > warpDistance)
        {
            Teleport();
            return;
        }
        Vector3 velocity = rb.linearVelocity;
        Vector3 wanted = new Vector3(offset.x, 0f, offset.z) * followSpeed;
        rb.linearVelocity = new Vector3(wanted.x, velocity.y, wanted.z);
        if (_followRotationDisabled <= 0f) rb.rotation = followTarget.rotation;
    }
}

/// <summary>The enemy's navigation: drives its NavMeshAgent with temporary overrides.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public float DefaultSpeed = 2f;
    public float DefaultAcceleration = 5f;

    private float _disableTimer;
    private float _stopTimer;
    private float _overrideTimer;

    private void Update()
    {
        float dt = Time.deltaTime;
        if (_disableTimer > 0f)
        {
            _disableTimer -= dt;
            // While disabled the agent goes where the body goes, so it carries on from there.
            Enemy enemy = GetComponent<Enemy>();
            if (enemy != null && enemy.Rigidbody != null && NavMesh.SamplePosition(enemy.Rigidbody.rb.position, out NavMeshHit hit, 2f, -1))
                transform.position = hit.position;
            if (_disableTimer <= 0f) Agent.enabled = true;
        }
        if (_stopTimer > 0f)
        {
            _stopTimer -= dt;
            if (_stopTimer <= 0f) Agent.isStopped = false;
        }
        if (_overrideTimer > 0f)
        {
            _overrideTimer -= dt;
            if (_overrideTimer <= 0f)
            {
                Agent.speed = DefaultSpeed;
                Agent.acceleration = DefaultAcceleration;
            }
        }
    }

    public void Disable(float time)
    {
        _disableTimer = Mathf.Max(_disableTimer, time);
        Agent.enabled = false;
    }

    public void Stop(float time)
    {
        _stopTimer = Mathf.Max(_stopTimer, time);
        Agent.isStopped = true;
    }

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        Agent.speed = speed;
        Agent.acceleration = acceleration;
        _overrideTimer = time;
    }

    public void SetDestination(Vector3 position)
    {
        if (Agent.enabled) Agent.SetDestination(position);
    }

    public Vector3 GetDestination() => Agent.destination;

    public bool HasPath() => Agent.enabled && Agent.hasPath;

    public void ResetPath()
    {
        if (Agent.enabled) Agent.ResetPath();
    }

    public void Warp(Vector3 position, bool updatePath = false) => Agent.Warp(position);
}

/// <summary>Fires onVisionTriggered for a player in sight.</summary>
public class EnemyVision : MonoBehaviour
{
    public Enemy Enemy;
    public Transform VisionTransform;
    public float VisionDistance = 15f;
    public float VisionDistanceClose = 3.5f;
    public float VisionDistanceCloseCrouch = 2f;
    public float VisionDotStanding = 0.4f;
    public float VisionDotCrouch = 0.6f;
    public float VisionDotCrawl = 0.8f;
    public float CheckInterval = 0.25f;
    public UnityEvent onVisionTriggered = new UnityEvent();
    public PlayerAvatar onVisionTriggeredPlayer;

    private float _timer;
    private readonly RaycastHit[] _hits = new RaycastHit[16];

    private void Update()
    {
        _timer -= Time.deltaTime;
        if (_timer > 0f || GameDirector.instance == null || VisionTransform == null) return;
        _timer = CheckInterval;
        Vector3 eye = VisionTransform.position;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList.ToArray())
        {
            if (player == null || player.isDisabled || player.PlayerVisionTarget == null) continue;
            if (EnemyDirector.instance != null && EnemyDirector.instance.debugNoVision.Contains(player.steamID)) continue;
            Vector3 toPlayer = player.PlayerVisionTarget.VisionTransform.position - eye;
            float distance = toPlayer.magnitude;
            if (distance > VisionDistance || distance < 0.01f) continue;
            bool low = player.isCrouching || player.isCrawling || player.isTumbling;
            float close = low ? VisionDistanceCloseCrouch : VisionDistanceClose;
            float dot = player.isCrawling ? VisionDotCrawl : low ? VisionDotCrouch : VisionDotStanding;
            if (distance > close && Vector3.Dot(VisionTransform.forward, toPlayer / distance) < dot) continue;
            if (Blocked(eye, toPlayer, distance, player)) continue;
            onVisionTriggeredPlayer = player;
            onVisionTriggered.Invoke();
        }
    }

    /// <summary>Level geometry and loose objects block sight; the enemy's own body and the player don't.</summary>
    private bool Blocked(Vector3 eye, Vector3 toPlayer, float distance, PlayerAvatar player)
    {
        int count = Physics.RaycastNonAlloc(eye, toPlayer / distance, _hits, distance, LayerMask.GetMask("Default", "PhysGrabObject"),
            QueryTriggerInteraction.Ignore);
        Transform own = Enemy != null && Enemy.EnemyParent != null ? Enemy.EnemyParent.transform : transform.root;
        for (int i = 0; i < count; i++)
        {
            Transform hit = _hits[i].collider.transform;
            if (hit.IsChildOf(own) || hit.IsChildOf(player.transform) || (player.tumble != null && hit.IsChildOf(player.tumble.transform))) continue;
            return true;
        }
        return false;
    }
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public UnityEvent onInvestigateTriggered = new UnityEvent();
    public Vector3 onInvestigateTriggeredPosition;

    public void Set(Vector3 position)
    {
        onInvestigateTriggeredPosition = position;
        onInvestigateTriggered.Invoke();
    }
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public bool spawnValuable = true;
    public bool dead;
    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();

    private void OnEnable()
    {
        healthCurrent = health;
        dead = false;
    }

    /// <summary>Takes health, fires onHurt, and onDeath at 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 direction)
    {
        if (dead || _damage <= 0) return;
        healthCurrent -= _damage;
        onHurt.Invoke();
        if (healthCurrent > 0) return;
        healthCurrent = 0;
        dead = true;
        onDeath.Invoke();
    }
}

public class EnemyJump : MonoBehaviour
{
    public enum Type { None, Stuck, Surface, Gap }

    public bool jumping;
    public Type jumpingType;

    public void JumpingSet(bool _jumping, Type _type)
    {
        jumping = _jumping;
        jumpingType = _type;
    }
}

/// <summary>Whether the enemy's body stands on the level floor.</summary>
public class EnemyGrounded : MonoBehaviour
{
    public EnemyRigidbody enemyRigidbody;
    public bool grounded;
    private float _disabled;

    public void GroundedDisable(float time)
    {
        _disabled = Mathf.Max(_disabled, time);
        grounded = false;
    }

    private void Update()
    {
        if (_disabled > 0f)
        {
            _disabled -= Time.deltaTime;
            return;
        }
        Rigidbody rb = enemyRigidbody != null ? enemyRigidbody.rb : null;
        if (rb == null) return;
        Bounds bounds = new Bounds(rb.position, Vector3.zero);
        foreach (Collider c in rb.GetComponentsInChildren<Collider>())
        {
            if (!c.isTrigger) bounds.Encapsulate(c.bounds);
        }
        grounded = Physics.Raycast(new Vector3(bounds.center.x, bounds.min.y + 0.1f, bounds.center.z), Vector3.down, 0.25f,
            LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
    }
}

/// <summary>A Spewer attached to a player: it pukes in bursts.</summary>
public class EnemySlowMouthAttached : MonoBehaviour
{
    public enum State { Attached, Puke, Detach }

    public State state = State.Attached;
}

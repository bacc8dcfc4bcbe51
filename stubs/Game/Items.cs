// Stand-in for the game's physics objects, valuables, items, carts, hurt colliders and extraction points, as the plug-in calls them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>Anything players can grab: a rigidbody with timed overrides.</summary>
public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public PhotonView photonView;
    public PhysGrabObjectImpactDetector impactDetector;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabbed;
    public float grabbedTimer;
    public PlayerAvatar lastPlayerGrabbing;
    public bool dead;
    public bool isPlayer;
    public bool isEnemy;
    public bool isValuable;
    public bool isNonValuable;
    public float massOriginal = 1f;
    public Vector3 boundingBox = Vector3.one;
    public Vector3 grabDisplacementCurrent;

    private float _massOverride;
    private float _dragOverride, _angularDragOverride;
    private float _zeroGravity;
    private float _grabDisabled;
    private int _grabForceZeroFrame = -1;
    internal float indestructible;

    /// <summary>The middle of its colliders.</summary>
    public Vector3 centerPoint
    {
        get
        {
            Collider[] colliders = GetComponentsInChildren<Collider>();
            if (colliders.Length == 0) return transform.position;
            Bounds bounds = colliders[0].bounds;
            foreach (Collider c in colliders) bounds.Encapsulate(c.bounds);
            return bounds.center;
        }
    }

    internal bool GrabDisabled => _grabDisabled > 0f;

    private void Awake()
    {
        if (rb != null) massOriginal = rb.mass;
        isEnemy = GetComponentInParent<EnemyRigidbody>(true) != null;
        isPlayer = GetComponent<PlayerTumble>() != null;
        isValuable = GetComponent<ValuableObject>() != null;
        isNonValuable = GetComponent<ItemAttributes>() != null;
    }

    public void OverrideMass(float value, float time = 0.1f)
    {
        _massOverride = time;
        rb.mass = value;
    }

    public void ResetMass()
    {
        _massOverride = 0f;
        rb.mass = massOriginal;
    }

    public void OverrideDrag(float value, float time = 0.1f)
    {
        _dragOverride = time;
        rb.linearDamping = value;
    }

    public void OverrideAngularDrag(float value, float time = 0.1f)
    {
        _angularDragOverride = time;
        rb.angularDamping = value;
    }

    public void OverrideZeroGravity(float time = 0.1f)
    {
        _zeroGravity = Mathf.Max(_zeroGravity, time);
        rb.useGravity = false;
    }

    public void OverrideIndestructible(float time = 0.1f) => indestructible = Mathf.Max(indestructible, time);

    /// <summary>Break effects are off for a while; the stand-in level shows none.</summary>
    public void OverrideBreakEffects(float time = 0.1f) { }

    public void OverrideGrabDisable(float time = 0.1f) => _grabDisabled = Mathf.Max(_grabDisabled, time);

    /// <summary>Grabbers pull with no force this frame.</summary>
    public void OverrideGrabForceZero() => _grabForceZeroFrame = Time.frameCount;

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        rb.position = position;
        rb.rotation = rotation;
    }

    internal void GrabStarted(PhysGrabber grabber)
    {
        if (!playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
        grabbed = true;
        lastPlayerGrabbing = grabber.playerAvatar;
    }

    internal void GrabEnded(PhysGrabber grabber)
    {
        playerGrabbing.Remove(grabber);
        grabbed = playerGrabbing.Count > 0;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (grabbed) grabbedTimer = 0.5f;
        else if (grabbedTimer > 0f) grabbedTimer -= dt;
        indestructible -= dt;
        _grabDisabled -= dt;
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (_massOverride > 0f && (_massOverride -= dt) <= 0f) rb.mass = massOriginal;
        if (_dragOverride > 0f && (_dragOverride -= dt) <= 0f) rb.linearDamping = 0f;
        if (_angularDragOverride > 0f && (_angularDragOverride -= dt) <= 0f) rb.angularDamping = 0.05f;
        if (_zeroGravity > 0f && (_zeroGravity -= dt) <= 0f) rb.useGravity = true;
        grabDisplacementCurrent = Vector3.zero;
        foreach (PhysGrabber grabber in playerGrabbing.ToArray())
        {
            if (grabber == null || grabber.playerAvatar == null || grabber.playerAvatar.localCamera == null) continue;
            Transform cam = grabber.playerAvatar.localCamera.transform;
            Vector3 hold = cam.position + cam.forward * 1.5f;
            grabDisplacementCurrent += hold - centerPoint;
            if (_grabForceZeroFrame == Time.frameCount || rb.isKinematic) continue;
            Vector3 pull = Vector3.ClampMagnitude((hold - centerPoint) * grabber.forceMax * grabber.grabStrength, 10f);
            rb.AddForce(pull / Mathf.Max(0.1f, rb.mass) * dt, ForceMode.VelocityChange);
        }
    }
}

/// <summary>Breaks its object on a hard impact unless something protects it.</summary>
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public bool destroyDisable;
    public float breakSpeed = 12f;

    private float _enemyInvestigateDisabled;
    private Vector3 _lastVelocity;

    /// <summary>Impact sounds are off for a while; the stand-in plays none.</summary>
    public void OverrideImpactAudioDisable(float time) { }

    public void OverrideEnemyInvestigateDisable(float time) => _enemyInvestigateDisabled = Mathf.Max(_enemyInvestigateDisabled, time);

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        _enemyInvestigateDisabled -= dt;
        Vector3 velocity = physGrabObject.rb.linearVelocity;
        float impact = (velocity - _lastVelocity).magnitude;
        _lastVelocity = velocity;
        if (impact < breakSpeed || physGrabObject.indestructible > 0f || destroyDisable) return;
        if (_enemyInvestigateDisabled <= 0f && EnemyDirector.instance != null) EnemyDirector.instance.SetInvestigate(transform.position, 10f);
        DestroyObject(false);
    }

    /// <summary>Breaks (destroys) the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject(bool forced = true)
    {
        if (physGrabObject.dead) return;
        physGrabObject.dead = true;
        ValuableObject valuable = GetComponent<ValuableObject>();
        if (valuable != null && ValuableDirector.instance != null) ValuableDirector.instance.valuableList.Remove(valuable);
        Destroy(gameObject);
    }
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
}

public class ValuableObject : MonoBehaviour
{
    public ValuableVolume.Type volumeType;
    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;

    private void Start()
    {
        if (ValuableDirector.instance != null && !ValuableDirector.instance.valuableList.Contains(this))
            ValuableDirector.instance.valuableList.Add(this);
    }
}

public class Item : ScriptableObject
{
    public SemiFunc.itemType itemType;
    public SemiFunc.itemVolume itemVolume;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
}

/// <summary>A grenade: once active it goes off when its timer runs out.</summary>
public class ItemGrenade : MonoBehaviour
{
    public bool isActive;
    public float tickTime = 3f;
    public float explosionRadius = 2.5f;
    public int enemyDamage = 50;

    private float _timer = -1f;

    private void Update()
    {
        if (!isActive) return;
        if (_timer < 0f) _timer = tickTime;
        _timer -= Time.deltaTime;
        if (_timer > 0f) return;
        isActive = false;
        ItemGrenadeShockwave shockwave = GetComponent<ItemGrenadeShockwave>();
        if (shockwave != null) shockwave.Explosion();
        else ParticlePrefabExplosion.Spawn(transform.position, explosionRadius, enemyDamage);
        GetComponent<PhysGrabObjectImpactDetector>()?.DestroyObject(true);
    }
}

/// <summary>The shockwave grenade's blast: pushes loose bodies away.</summary>
public class ItemGrenadeShockwave : MonoBehaviour
{
    public float radius = 6f;
    public float force = 8f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explosion()
    {
        Vector3 centre = transform.position;
        foreach (Collider hit in Physics.OverlapSphere(centre, radius, LayerMask.GetMask("PhysGrabObject"), QueryTriggerInteraction.Ignore))
        {
            Rigidbody body = hit.attachedRigidbody;
            if (body == null || body.isKinematic || body.transform.IsChildOf(transform)) continue;
            Vector3 away = body.position - centre;
            body.AddForce(away.normalized * force + Vector3.up * 2f, ForceMode.VelocityChange);
        }
    }
}

public class ItemMine : MonoBehaviour
{
    public enum States { Disarmed, Arming, Armed, Triggering, Triggered }

    public States state = States.Disarmed;
}

public class PhysGrabCart : MonoBehaviour
{
    /// <summary>The cart's bed: a box by its position, rotation and scale.</summary>
    public Transform inCart;

    /// <summary>Its walls: a loose body lying in the bed doesn't slide out sideways; one thrown upward goes over them.</summary>
    private void FixedUpdate()
    {
        if (inCart == null) return;
        Vector3 half = inCart.localScale / 2f;
        Quaternion toBed = Quaternion.Inverse(inCart.rotation);
        HashSet<Rigidbody> done = new HashSet<Rigidbody>();
        foreach (Collider hit in Physics.OverlapBox(inCart.position, half, inCart.rotation, ~0, QueryTriggerInteraction.Ignore))
        {
            Rigidbody body = hit.attachedRigidbody;
            if (body == null || body.isKinematic || body.linearVelocity.y > 1f || !done.Add(body)) continue;
            Vector3 now = toBed * (body.worldCenterOfMass - inCart.position);
            if (Mathf.Abs(now.x) > half.x || Mathf.Abs(now.z) > half.z || now.y > half.y) continue;
            Vector3 velocity = toBed * body.linearVelocity;
            Vector3 next = now + velocity * Time.fixedDeltaTime;
            if (Mathf.Abs(next.x) > half.x) velocity.x = 0f;
            if (Mathf.Abs(next.z) > half.z) velocity.z = 0f;
            body.linearVelocity = inCart.rotation * velocity;
        }
    }
}

/// <summary>Hurts enemies whose colliders are inside it; a death pit also destroys loose items.</summary>
public class HurtCollider : MonoBehaviour
{
    public bool deathPit;
    public int enemyDamage = 50;
    public float hitCooldown = 0.5f;

    private readonly Dictionary<Enemy, float> _hitAt = new Dictionary<Enemy, float>();

    private void Update()
    {
        Collider own = GetComponent<Collider>();
        if (own == null) return;
        Bounds bounds = own.bounds;
        foreach (Collider hit in Physics.OverlapBox(bounds.center, bounds.extents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
        {
            EnemyRigidbody body = hit.GetComponentInParent<EnemyRigidbody>();
            if (body != null && body.enemy != null)
            {
                if (_hitAt.TryGetValue(body.enemy, out float at) && Time.time - at < hitCooldown) continue;
                _hitAt[body.enemy] = Time.time;
                EnemyHurt(body.enemy);
                continue;
            }
            PhysGrabObject item = hit.GetComponentInParent<PhysGrabObject>();
            if (deathPit && item != null && !item.isPlayer && !item.isEnemy && item.impactDetector != null && !item.impactDetector.destroyDisable)
                item.impactDetector.DestroyObject(false);
        }
    }

    /// <summary>Hurts that enemy by the collider's enemy damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnemyHurt(Enemy _enemy)
    {
        if (_enemy == null || _enemy.Health == null) return;
        _enemy.Health.Hurt(enemyDamage, transform.forward);
    }
}

/// <summary>An explosion: a hurt collider around the blast for a moment.</summary>
public class ParticlePrefabExplosion : MonoBehaviour
{
    public static ParticlePrefabExplosion Spawn(Vector3 position, float radius, int enemyDamage)
    {
        GameObject go = new GameObject("Explosion");
        go.transform.position = position;
        ParticlePrefabExplosion explosion = go.AddComponent<ParticlePrefabExplosion>();
        GameObject hurt = new GameObject("Hurt Collider");
        hurt.transform.SetParent(go.transform, false);
        SphereCollider sphere = hurt.AddComponent<SphereCollider>();
        sphere.radius = radius;
        sphere.isTrigger = true;
        hurt.AddComponent<HurtCollider>().enemyDamage = enemyDamage;
        Destroy(go, 0.2f);
        return explosion;
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, Warning, Extracting, Complete }

    public State currentState = State.Idle;
    /// <summary>The pad, with a MeshFilter whose mesh gives its size.</summary>
    public GameObject extractionArea;
    /// <summary>Crushes what is on the pad while extracting.</summary>
    public GameObject hurtColliders;

    private void Update()
    {
        if (hurtColliders != null) hurtColliders.SetActive(currentState == State.Extracting);
    }

    /// <summary>The switched-on extraction point whose pad holds the position, if any.</summary>
    public static ExtractionPoint SwitchedOnAt(Vector3 position)
    {
        if (RoundDirector.instance == null) return null;
        foreach (GameObject go in RoundDirector.instance.extractionPointList)
        {
            ExtractionPoint point = go != null ? go.GetComponent<ExtractionPoint>() : null;
            if (point == null || point.currentState == State.Idle || point.currentState == State.Complete) continue;
            Vector3 offset = position - point.transform.position;
            if (Mathf.Abs(offset.x) < 2f && Mathf.Abs(offset.z) < 2f && offset.y > -1f && offset.y < 3f) return point;
        }
        return null;
    }
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;

    /// <summary>The room's box, from its collider.</summary>
    internal bool Holds(Vector3 position)
    {
        Collider box = GetComponent<Collider>();
        return box != null && box.bounds.Contains(position);
    }
}

/// <summary>Tracks whether its object is in the truck or an extraction room.</summary>
public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;
    public bool inExtractionPoint;

    private void OnEnable() => Update();

    private void Update()
    {
        RoomVolume[] rooms = FindObjectsByType<RoomVolume>(FindObjectsSortMode.None);
        inTruck = rooms.Any(r => r.Truck && r.Holds(transform.position));
        inExtractionPoint = rooms.Any(r => r.Extraction && r.Holds(transform.position));
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public RoomVolume Room;
}

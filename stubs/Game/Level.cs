// Stand-in for the game's level generation and spawning (the host's part): a plain level, players, valuables, items and carts.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private void Awake() => Instance = this;

    /// <summary>
    /// Stand-in host entry: a new scene with the game's directors, the HUD, a flat floor of the given size centred on
    /// the origin (top at y = 0), a grid of level points, one truck room and one extraction point.
    /// </summary>
    public static LevelGenerator Generate(float size = 40f)
    {
        StandInEngine.NewScene();
        NavMesh.ClearSurfaces();

        GameObject directors = new GameObject("Game Director");
        directors.AddComponent<GameDirector>();
        directors.AddComponent<EnemyDirector>();
        directors.AddComponent<ValuableDirector>();
        directors.AddComponent<RoundDirector>();
        directors.AddComponent<StatsManager>();
        directors.AddComponent<AudioManager>();
        LevelGenerator level = directors.AddComponent<LevelGenerator>();

        GameObject hud = new GameObject("HUD Canvas");
        hud.AddComponent<Canvas>();
        hud.AddComponent<ItemInfoUI>();
        GameObject view = new GameObject("Game View", typeof(RectTransform));
        view.transform.SetParent(hud.transform, false);
        view.AddComponent<RenderTextureMain>();

        GameObject floor = new GameObject("Floor");
        BoxCollider floorBox = floor.AddComponent<BoxCollider>();
        floorBox.size = new Vector3(size, 1f, size);
        floorBox.center = new Vector3(0f, -0.5f, 0f);
        NavMesh.AddSurface(floorBox.bounds);

        float half = size / 2f;
        RoomVolume truck = Room("Truck", new Vector3(-half + 4f, 1.5f, -half + 4f), true, false);
        GameObject extraction = BuildExtractionPoint(new Vector3(half - 5f, 0f, half - 5f));
        RoomVolume extractionRoom = Room("Extraction Room", new Vector3(half - 5f, 1.5f, half - 5f), false, true);
        for (float x = -half + 2f; x < half; x += 6f)
        {
            for (float z = -half + 2f; z < half; z += 6f)
            {
                GameObject go = new GameObject($"Level Point ({x:0}, {z:0})");
                go.transform.position = new Vector3(x, 0f, z);
                LevelPoint point = go.AddComponent<LevelPoint>();
                point.Room = truck.Holds(go.transform.position + Vector3.up) ? truck
                    : extractionRoom.Holds(go.transform.position + Vector3.up) ? extractionRoom : null;
                point.Truck = point.Room == truck;
                level.LevelPathPoints.Add(point);
            }
        }
        RoundDirector.instance.extractionPointList.Add(extraction);
        return level;
    }

    private static RoomVolume Room(string name, Vector3 centre, bool truck, bool extraction)
    {
        GameObject go = new GameObject(name);
        go.transform.position = centre;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(8f, 3f, 8f);
        box.isTrigger = true;
        RoomVolume room = go.AddComponent<RoomVolume>();
        room.Truck = truck;
        room.Extraction = extraction;
        return room;
    }

    private static GameObject BuildExtractionPoint(Vector3 position)
    {
        GameObject go = new GameObject("Extraction Point");
        go.transform.position = position;
        ExtractionPoint point = go.AddComponent<ExtractionPoint>();
        GameObject area = new GameObject("Extraction Area");
        area.transform.SetParent(go.transform, false);
        Mesh pad = new Mesh { name = "Pad" };
        pad.vertices = new[] { new Vector3(-2f, 0f, -2f), new Vector3(2f, 0f, -2f), new Vector3(2f, 0f, 2f), new Vector3(-2f, 0f, 2f) };
        pad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        pad.RecalculateBounds();
        area.AddComponent<MeshFilter>().sharedMesh = pad;
        point.extractionArea = area;
        GameObject hurt = new GameObject("Hurt Colliders");
        hurt.transform.SetParent(go.transform, false);
        BoxCollider crush = hurt.AddComponent<BoxCollider>();
        crush.size = new Vector3(4f, 3f, 4f);
        crush.center = new Vector3(0f, 1.5f, 0f);
        crush.isTrigger = true;
        hurt.AddComponent<HurtCollider>().enemyDamage = 100;
        hurt.SetActive(false);
        point.hurtColliders = hurt;
        return go;
    }

    /// <summary>A child object at the local position, on the layer.</summary>
    internal static GameObject Part(string name, Transform parent, Vector3 localPosition, string layer = "Default")
    {
        GameObject go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static PhysGrabObject Body(GameObject go, float mass, Vector3 size)
    {
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.mass = mass;
        PhysGrabObject grab = go.AddComponent<PhysGrabObject>();
        grab.rb = rb;
        grab.photonView = go.AddComponent<PhotonView>();
        grab.boundingBox = size;
        PhysGrabObjectImpactDetector detector = go.AddComponent<PhysGrabObjectImpactDetector>();
        detector.physGrabObject = grab;
        grab.impactDetector = detector;
        return grab;
    }

    /// <summary>Stand-in host entry: a player standing at the position, with all its parts; the local one is PlayerAvatar.instance.</summary>
    public static PlayerAvatar AddPlayer(string name, Vector3 position, bool local)
    {
        GameObject go = new GameObject(name) { layer = LayerMask.NameToLayer("Player") };
        go.SetActive(false);
        go.transform.position = position;
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerName = name;
        avatar.steamID = "steam-" + name;
        avatar.isLocal = local;
        avatar.photonView = go.AddComponent<PhotonView>();
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;

        GameObject collision = Part("Collision", go.transform, Vector3.zero, "Player");
        CapsuleCollider capsule = collision.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.radius = 0.3f;
        capsule.height = 1.8f;
        avatar.playerAvatarCollision = collision.AddComponent<PlayerAvatarCollision>();
        avatar.playerAvatarCollision.Collider = capsule;
        avatar.playerAvatarVisuals = Part("Visuals", go.transform, Vector3.zero).AddComponent<PlayerAvatarVisuals>();
        avatar.PlayerVisionTarget = Part("Vision Target", go.transform, new Vector3(0f, 1.5f, 0f)).AddComponent<PlayerVisionTarget>();
        avatar.PlayerVisionTarget.VisionTransform = avatar.PlayerVisionTarget.transform;
        GameObject camera = Part("Camera", go.transform, new Vector3(0f, 1.6f, 0f));
        avatar.localCamera = camera.AddComponent<PlayerLocalCamera>();
        Camera cam = camera.AddComponent<Camera>();
        cam.enabled = local;
        if (local) camera.tag = "MainCamera";
        avatar.physGrabber = go.AddComponent<PhysGrabber>();
        avatar.physGrabber.playerAvatar = avatar;
        avatar.physGrabber.isLocal = local;

        avatar.voiceChat = Part("Voice", go.transform, new Vector3(0f, 1.6f, 0f)).AddComponent<PlayerVoiceChat>();
        avatar.voiceChat.lowPassLogic = Voice("Voice Source", avatar.voiceChat.transform);
        avatar.voiceChat.lowPassLogicTTS = Voice("Voice Source TTS", avatar.voiceChat.transform);

        GameObject tumbleGo = new GameObject(name + " Tumble") { layer = LayerMask.NameToLayer("Player") };
        tumbleGo.SetActive(false);
        tumbleGo.transform.position = position + Vector3.up * 0.5f;
        PlayerTumble tumble = tumbleGo.AddComponent<PlayerTumble>();
        BoxCollider tumbleBox = tumbleGo.AddComponent<BoxCollider>();
        tumbleBox.size = new Vector3(0.5f, 1f, 0.5f);
        tumble.physGrabObject = Body(tumbleGo, 1f, tumbleBox.size);
        tumble.rb = tumble.physGrabObject.rb;
        tumble.playerAvatar = avatar;
        avatar.tumble = tumble;

        GameObject headGo = new GameObject(name + " Death Head") { layer = LayerMask.NameToLayer("PhysGrabObject") };
        headGo.SetActive(false);
        SphereCollider headBall = headGo.AddComponent<SphereCollider>();
        headBall.radius = 0.25f;
        PlayerDeathHead head = headGo.AddComponent<PlayerDeathHead>();
        head.playerAvatar = avatar;
        head.physGrabObject = Body(headGo, 0.5f, Vector3.one * 0.5f);
        head.physGrabObject.impactDetector.destroyDisable = true;
        headGo.AddComponent<RoomVolumeCheck>();
        avatar.playerDeathHead = head;

        if (local)
        {
            GameObject controller = new GameObject("Player Controller") { layer = LayerMask.NameToLayer("Player") };
            controller.transform.SetParent(go.transform, false);
            controller.AddComponent<PlayerController>();
        }
        go.SetActive(true);
        tumbleGo.SetActive(true);
        GameDirector.instance.PlayerList.Add(avatar);
        return avatar;
    }

    private static AudioLowPassLogic Voice(string name, Transform parent)
    {
        GameObject go = Part(name, parent, Vector3.zero);
        go.AddComponent<AudioSource>();
        go.AddComponent<AudioLowPassFilter>();
        return go.AddComponent<AudioLowPassLogic>();
    }

    /// <summary>Stand-in host entry: a loose valuable of that size class at the position.</summary>
    public static ValuableObject SpawnValuable(ValuableVolume.Type type, Vector3 position)
    {
        float side = type switch
        {
            ValuableVolume.Type.Tiny => 0.15f,
            ValuableVolume.Type.Small => 0.3f,
            ValuableVolume.Type.Medium => 0.5f,
            _ => 0.9f,
        };
        GameObject go = new GameObject("Valuable " + type) { layer = LayerMask.NameToLayer("PhysGrabObject") };
        go.SetActive(false);
        go.transform.position = position;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = Vector3.one * side;
        PhysGrabObject grab = Body(go, side * 4f, box.size);
        ValuableObject valuable = go.AddComponent<ValuableObject>();
        valuable.volumeType = type;
        valuable.physGrabObject = grab;
        valuable.roomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
        go.SetActive(true);
        return valuable;
    }

    /// <summary>Stand-in host entry: a loose item of that type and volume at the position.</summary>
    public static PhysGrabObject SpawnItem(string name, SemiFunc.itemType type, SemiFunc.itemVolume volume, Vector3 position)
    {
        GameObject go = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObject") };
        go.SetActive(false);
        go.transform.position = position;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = Vector3.one * (volume == SemiFunc.itemVolume.medium ? 0.5f : volume == SemiFunc.itemVolume.small ? 0.25f : 0.8f);
        PhysGrabObject grab = Body(go, 1f, box.size);
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = name;
        item.itemType = type;
        item.itemVolume = volume;
        go.AddComponent<ItemAttributes>().item = item;
        if (type == SemiFunc.itemType.grenade) go.AddComponent<ItemGrenade>();
        if (type == SemiFunc.itemType.mine) go.AddComponent<ItemMine>();
        go.AddComponent<RoomVolumeCheck>();
        go.SetActive(true);
        return grab;
    }

    /// <summary>Stand-in host entry: a cart standing at the position, its bed 1.2 x 0.6 x 0.8 m.</summary>
    public static PhysGrabCart SpawnCart(Vector3 position)
    {
        GameObject go = new GameObject("Cart") { layer = LayerMask.NameToLayer("PhysGrabObject") };
        go.SetActive(false);
        go.transform.position = position;
        BoxCollider bottom = go.AddComponent<BoxCollider>();
        bottom.size = new Vector3(1.2f, 0.1f, 0.8f);
        bottom.center = new Vector3(0f, 0.05f, 0f);
        PhysGrabObject grab = Body(go, 8f, new Vector3(1.2f, 0.7f, 0.8f));
        grab.rb.isKinematic = true;
        PhysGrabCart cart = go.AddComponent<PhysGrabCart>();
        GameObject bed = Part("In Cart", go.transform, new Vector3(0f, 0.4f, 0f));
        bed.transform.localScale = new Vector3(1.2f, 0.6f, 0.8f);
        cart.inCart = bed.transform;
        go.SetActive(true);
        return cart;
    }
}

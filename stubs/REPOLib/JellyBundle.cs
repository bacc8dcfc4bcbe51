// Stand-in for the mod's asset bundle: a blank placeholder of the "Enemy - Jelly" prefab and its EnemySetup (the real art and scene are not written).
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace REPOLib
{
    internal static class JellyBundle
    {
        private const float Width = 1.8f;
        private const float Height = 2f;
        private const float BodyWidth = 1.2f;
        /// <summary>The body's origin, above the floor it stands on (the cube's middle is at Height / 2).</summary>
        private const float BodyHeight = 0.5f;
        private static GameObject _prefab;

        /// <summary>Builds the prefab (kept inactive, as a prefab is) and registers it with its setup, once per process.</summary>
        internal static void Load()
        {
            if (_prefab != null) return;
            _prefab = BuildPrefab();
            EnemySetup setup = ScriptableObject.CreateInstance<EnemySetup>();
            setup.name = "Enemy - Jelly";
            setup.rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
            EnemyContent content = ScriptableObject.CreateInstance<EnemyContent>();
            content.name = "EnemyContent - Jelly";
            typeof(EnemyContent).GetField("_setup", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(content, setup);
            typeof(EnemyContent).GetField("_spawnObjects", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(content, new List<GameObject> { _prefab });
            Enemies.RegisterEnemy(content);
        }

        /// <summary>The bundle's scripts come from the mod's assembly, found by name as a bundle finds them.</summary>
        private static Type ModType(string fullName) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null)
            ?? throw new InvalidOperationException("The bundle's script " + fullName + " isn't loaded.");

        private static GameObject BuildPrefab()
        {
            GameObject root = new GameObject("Enemy - Jelly");
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
            EnemyParent parent = root.AddComponent<EnemyParent>();
            parent.enemyName = "Jelly";
            parent.difficulty = EnemyParent.Difficulty.Difficulty2;
            GameObject enable = LevelGenerator.Part("Enable", root.transform, Vector3.zero);
            enable.SetActive(false);
            parent.EnableObject = enable;

            GameObject controller = LevelGenerator.Part("Controller", enable.transform, Vector3.zero);
            Enemy enemy = controller.AddComponent<Enemy>();
            parent.Enemy = enemy;
            enemy.EnemyParent = parent;
            controller.AddComponent<PhotonView>();
            controller.AddComponent(ModType("JellyMod.JellyController"));
            controller.AddComponent<EnemyStateSpawn>();
            enemy.StateInvestigate = controller.AddComponent<EnemyStateInvestigate>();
            enemy.Vision = controller.AddComponent<EnemyVision>();
            enemy.Vision.Enemy = enemy;
            enemy.Vision.VisionTransform = LevelGenerator.Part("Vision", controller.transform, new Vector3(0f, 1.5f, 0f)).transform;
            enemy.Health = controller.AddComponent<EnemyHealth>();
            enemy.Health.health = 300;
            enemy.NavMeshAgent = controller.AddComponent<EnemyNavMeshAgent>();
            enemy.NavMeshAgent.Agent = controller.AddComponent<NavMeshAgent>();
            enemy.Jump = controller.AddComponent<EnemyJump>();
            enemy.HasJump = true;
            enemy.Grounded = controller.AddComponent<EnemyGrounded>();
            enemy.HasGrounded = true;
            Transform follow = LevelGenerator.Part("Follow Target", controller.transform, new Vector3(0f, BodyHeight, 0f)).transform;

            GameObject body = LevelGenerator.Part("Rigidbody", enable.transform, new Vector3(0f, BodyHeight, 0f), "PhysGrabObject");
            EnemyRigidbody enemyBody = body.AddComponent<EnemyRigidbody>();
            enemy.Rigidbody = enemyBody;
            enemy.Grounded.enemyRigidbody = enemyBody;
            enemyBody.enemy = enemy;
            enemyBody.followTarget = follow;
            enemyBody.grabForceNeeded = ScriptableObject.CreateInstance<GrabForce>();
            enemyBody.grabForceNeeded.name = "Grab Force - Jelly";
            enemyBody.grabForceNeeded.amount = 10f;
            enemyBody.rb = body.AddComponent<Rigidbody>();
            enemyBody.rb.mass = 3f;
            enemyBody.physGrabObject = body.AddComponent<PhysGrabObject>();
            enemyBody.physGrabObject.rb = enemyBody.rb;
            enemyBody.physGrabObject.boundingBox = new Vector3(Width, Height, Width);
            // The core collider sits on its own child: the animation pulls body colliders toward the body's middle line.
            // As an enemy's body is, it is narrower than the visual cube.
            BoxCollider core = LevelGenerator.Part("Core", body.transform, new Vector3(0f, Height / 2f - BodyHeight, 0f), "PhysGrabObject").AddComponent<BoxCollider>();
            core.size = new Vector3(BodyWidth, Height, BodyWidth);

            GameObject hopRoot = LevelGenerator.Part("Mesh", body.transform, new Vector3(0f, -BodyHeight, 0f));
            GameObject jelly = LevelGenerator.Part("Jelly", hopRoot.transform, Vector3.zero);
            jelly.AddComponent(ModType("JellyMod.JellyAnimationController"));
            SkinnedMeshRenderer skin = jelly.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = CubeMesh(4);
            Material material = new Material(Shader.Find("Standard")) { name = "Jelly_Mat" };
            material.mainTexture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "Jelly_BaseColorAlpha" };
            skin.sharedMaterials = new[] { material };
            Rig(jelly.transform, skin);
            return root;
        }

        /// <summary>A root bone with a three-bone spine and eight corner bones at the cube's corners.</summary>
        private static void Rig(Transform jelly, SkinnedMeshRenderer skin)
        {
            List<Transform> bones = new List<Transform>();
            Transform rootBone = LevelGenerator.Part("Root", jelly, Vector3.zero).transform;
            bones.Add(rootBone);
            Transform spine = rootBone;
            for (int i = 1; i <= 3; i++)
            {
                spine = LevelGenerator.Part("Spine" + i, spine, new Vector3(0f, Height / 4f, 0f)).transform;
                bones.Add(spine);
            }
            LevelGenerator.Part("Spine3_end", spine, new Vector3(0f, Height / 4f, 0f));
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? -Width / 2f : Width / 2f, (i & 2) == 0 ? 0f : Height, (i & 4) == 0 ? -Width / 2f : Width / 2f);
                bones.Add(LevelGenerator.Part("Corner" + (i + 1), rootBone, corner).transform);
            }
            skin.rootBone = rootBone;
            skin.bones = bones.ToArray();
        }

        /// <summary>A readable Width x Height x Width cube, its bottom at the origin, each face split into n x n quads.</summary>
        private static Mesh CubeMesh(int n)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            Vector3 half = new Vector3(Width / 2f, Height / 2f, Width / 2f);
            Vector3[] normals = { Vector3.right, -Vector3.right, Vector3.up, -Vector3.up, Vector3.forward, -Vector3.forward };
            foreach (Vector3 normal in normals)
            {
                Vector3 u = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 v = Vector3.Cross(normal, u);
                int start = vertices.Count;
                for (int i = 0; i <= n; i++)
                {
                    for (int j = 0; j <= n; j++)
                    {
                        Vector3 p = normal + u * (2f * i / n - 1f) + v * (2f * j / n - 1f);
                        vertices.Add(Vector3.Scale(p, half) + new Vector3(0f, Height / 2f, 0f));
                    }
                }
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < n; j++)
                    {
                        int a = start + i * (n + 1) + j, b = a + 1, c = a + n + 1, d = c + 1;
                        triangles.AddRange(new[] { a, c, b, b, c, d });
                    }
                }
            }
            Mesh mesh = new Mesh { name = "Jelly_Animated" };
            mesh.vertices = vertices.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}

// The host's part of a run: what the plug-in loader and the game would do around the plug-in. The loader sets its
// paths and creates the plug-in's GameObject; the game and the glove mod build the player, the gloves and a few
// items. Tests build the same scene through this class.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using ContentRepository;
using FistVR;
using GT3PoseKit;
using HarmonyLib;
using JerryGloves;
using UnityEngine;

namespace Example
{
    public class Scene
    {
        public const string HandgunId = "G17";
        public const string LookAlikeId = "G18";
        public const string ShotgunId = "M870";
        public const string MagazineId = "MagGlock17";

        // The glove mod's finger bones, parents first, as its finger list holds them.
        public static readonly string[] FingerNames = { "thumb", "index", "middle", "ring", "pink" };

        public PoseKitPlugin Plugin;
        public FVRViveHand[] Hands;
        public HandsPoseSystem[] Gloves;
        public Transform Head;
        public readonly List<FVRPhysicalObject> Items = new List<FVRPhysicalObject>();

        public FVRViveHand Hand(bool left) { return Hands[left ? 0 : 1]; }

        // The repository stand-in of this run, if it was given a folder.
        public static RepoServer Repo;

        // Everything a run leaves behind goes, so the next start begins from nothing.
        public static void Reset()
        {
            Frames.Reset();
            if (Repo != null) Repo.Dispose();
            Repo = null;
            new Harmony("example.host").UnpatchAll();
            IM.OD.Clear();
            IM.SpawnerIDs.Clear();
            Sodalite.Api.WristMenuAPI.Buttons.Clear();
            GM.CurrentMovementManager = null;
            GM.CurrentPlayerBody = null;
        }

        // The loader's part: its folders under the game folder, then the plug-in made as it makes plug-ins.
        public static Scene Start(string gameDir, string repoFolder = null)
        {
            Reset();
            Paths.ConfigPath = Path.Combine(gameDir, "BepInEx", "config");
            Paths.PluginPath = Path.Combine(gameDir, "BepInEx", "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            // The loader loads every plug-in it finds; the other mods' stand-ins are there too.
            System.Reflection.Assembly.Load("OtherMods");
            System.Reflection.Assembly.Load("H3MP");
            // A run never asks the real repository host for pose updates: given a folder, the check asks the
            // repository stand-in serving it; without one the check is off, unless the config already points it
            // at this machine.
            string cfg = Path.Combine(Paths.ConfigPath, "gt3posekit.loader.cfg");
            if (repoFolder != null)
            {
                Repo = new RepoServer(repoFolder);
                File.AppendAllText(cfg, "\n[Pose updates]\nCheckAtStart = true\nApiAddress = " + Repo.Address + "\n");
            }
            else if (!File.Exists(cfg) || !File.ReadAllText(cfg).Contains("ApiAddress = http://127.0.0.1:"))
                File.AppendAllText(cfg, "\n[Pose updates]\nCheckAtStart = false\n");
            Scene s = new Scene();
            s.Plugin = new GameObject("BepInEx_Manager").AddComponent<PoseKitPlugin>();
            s.Build();
            Frames.Run(1);
            return s;
        }

        // The game's and the glove mod's part.
        void Build()
        {
            GameObject player = new GameObject("Player");
            FVRPlayerBody body = player.AddComponent<FVRPlayerBody>();
            Head = new GameObject("Head").transform;
            Head.SetParent(player.transform, false);
            Head.localPosition = new Vector3(0f, 1.7f, 0f);
            body.Head = Head;
            Hands = new FVRViveHand[2];
            Gloves = new HandsPoseSystem[2];
            for (int i = 0; i < 2; i++)
            {
                bool left = i == 0;
                FVRViveHand hand = new GameObject(left ? "Controller (left)" : "Controller (right)").AddComponent<FVRViveHand>();
                hand.transform.SetParent(player.transform, false);
                hand.transform.localPosition = new Vector3(left ? -0.2f : 0.2f, 1.2f, 0.3f);
                hand.IsThisTheRightHand = !left;
                hand.PalmTransform = hand.transform;
                hand.PointingTransform = hand.transform;
                Hands[i] = hand;
                Gloves[i] = BuildGlove(hand.transform, hand, left);
            }
            Hands[0].OtherHand = Hands[1];
            Hands[1].OtherHand = Hands[0];
            body.LeftHand = Hands[0].transform;
            body.RightHand = Hands[1].transform;
            player.AddComponent<FVRMovementManager>().Hands = Hands;

            // The glove mod's own item: its prefab holds both gloves, and multiplayer copies are made from it.
            GameObject gloves = new GameObject("GlovesTan3");
            gloves.SetActive(false);
            BuildGlove(gloves.transform, null, true);
            BuildGlove(gloves.transform, null, false);
            IM.SpawnerIDs["GlovesTan3"] = new ItemSpawnerID { MainObject = new FVRObject { ItemID = "GlovesTan3", Prefab = gloves } };

            Register(HandgunId, "Glock 17", FVRObject.ObjectCategory.Firearm, () => Handgun(HandgunId, "Glock 17"));
            Register(LookAlikeId, "Glock 18", FVRObject.ObjectCategory.Firearm, () => Handgun(LookAlikeId, "Glock 18"));
            Register(ShotgunId, "Remington 870", FVRObject.ObjectCategory.Firearm, Shotgun);
            Register(MagazineId, "Glock 17 magazine", FVRObject.ObjectCategory.Magazine, () => Magazine(MagazineId));
            int n = 0;
            foreach (FVRObject o in IM.OD.Values)
            {
                FVRPhysicalObject item = Spawn(o.ItemID);
                item.transform.position = new Vector3(-0.6f + 0.4f * n++, 1f, 0.8f);
            }
        }

        // An item as the game spawns it: a fresh copy of its prefab, wrapped by its FVRObject.
        public FVRPhysicalObject Spawn(string id)
        {
            FVRObject o = IM.OD[id];
            FVRPhysicalObject item = builders[id]();
            item.ObjectWrapper = o;
            // The game's items move by physics.
            item.gameObject.AddComponent<Rigidbody>();
            Items.Add(item);
            return item;
        }

        readonly Dictionary<string, Func<FVRPhysicalObject>> builders = new Dictionary<string, Func<FVRPhysicalObject>>();

        void Register(string id, string name, FVRObject.ObjectCategory cat, Func<FVRPhysicalObject> build)
        {
            builders[id] = build;
            FVRObject o = new FVRObject { ItemID = id, DisplayName = name, Category = cat };
            o.name = id;
            IM.OD[id] = o;
            // The prefab stays inactive, as prefabs are never in the running scene.
            FVRPhysicalObject prefab = build();
            prefab.gameObject.SetActive(false);
            prefab.ObjectWrapper = o;
            o.Prefab = prefab.gameObject;
            if (prefab is FVRFireArmMagazine) o.MagazineType = FireArmMagazineType.Pistol9mm;
        }

        static FVRPhysicalObject Handgun(string id, string name)
        {
            GameObject go = new GameObject(name);
            Handgun gun = go.AddComponent<Handgun>();
            gun.MagazineType = FireArmMagazineType.Pistol9mm;
            Part(go.transform, "Frame", new Vector3(0f, 0f, 0f), new Vector3(0.03f, 0.12f, 0.18f));
            gun.Slide = Part(go.transform, "Slide", new Vector3(0f, 0.07f, 0.02f), new Vector3(0.03f, 0.03f, 0.19f)).gameObject.AddComponent<HandgunSlide>();
            Transform mount = new GameObject("MagazineMount").transform;
            mount.SetParent(go.transform, false);
            mount.localPosition = new Vector3(0f, -0.03f, -0.02f);
            gun.MagazineMountPos = mount;
            BoxCollider grip = go.AddComponent<BoxCollider>();
            grip.size = new Vector3(0.03f, 0.14f, 0.2f);
            return gun;
        }

        static FVRPhysicalObject Shotgun()
        {
            GameObject go = new GameObject("Remington 870");
            FVRFireArm gun = go.AddComponent<FVRFireArm>();
            Part(go.transform, "Receiver", Vector3.zero, new Vector3(0.05f, 0.08f, 0.9f));
            Transform pump = Part(go.transform, "Pump", new Vector3(0f, -0.02f, 0.35f), new Vector3(0.05f, 0.05f, 0.2f));
            pump.gameObject.AddComponent<TubeFedShotgunHandle>().PrimaryObject = gun;
            CapsuleCollider body = go.AddComponent<CapsuleCollider>();
            body.radius = 0.04f;
            body.height = 0.9f;
            body.direction = 2;
            return gun;
        }

        static FVRPhysicalObject Magazine(string id)
        {
            GameObject go = new GameObject("Glock 17 magazine");
            FVRFireArmMagazine mag = go.AddComponent<FVRFireArmMagazine>();
            mag.MagazineType = FireArmMagazineType.Pistol9mm;
            mag.Viz = Part(go.transform, "Viz", Vector3.zero, new Vector3(0.025f, 0.12f, 0.035f));
            return mag;
        }

        // A child with a readable box mesh, the way an item's model parts are.
        static Transform Part(Transform parent, string name, Vector3 pos, Vector3 size)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.AddComponent<MeshFilter>().sharedMesh = Box(size);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return go.transform;
        }

        static Mesh Box(Vector3 s)
        {
            Mesh m = new Mesh();
            List<Vector3> v = new List<Vector3>();
            for (int i = 0; i < 8; i++)
                v.Add(new Vector3((i & 1) == 0 ? -s.x / 2 : s.x / 2, (i & 2) == 0 ? -s.y / 2 : s.y / 2, (i & 4) == 0 ? -s.z / 2 : s.z / 2));
            m.vertices = v.ToArray();
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.name = "Box";
            return m;
        }

        // A glove as the glove mod makes one: the wrist bone hand_S with its forearm twist bones and five fingers of
        // three joints, a skinned mesh on those bones with the glove's textured material, and an idle pose.
        static HandsPoseSystem BuildGlove(Transform holder, FVRViveHand hand, bool left)
        {
            string side = left ? "L" : "R";
            float mirror = left ? -1f : 1f;
            GameObject root = new GameObject("GlovesTan3_" + side);
            root.transform.SetParent(holder, false);
            GameObject anim = new GameObject("HandAnim");
            anim.transform.SetParent(root.transform, false);
            Transform wrist = new GameObject("hand_" + side).transform;
            wrist.SetParent(anim.transform, false);
            List<Transform> bones = new List<Transform> { wrist };
            for (int t = 1; t <= 3; t++)
            {
                Transform twist = new GameObject("twist_arm_" + t + "_" + side).transform;
                twist.SetParent(wrist, false);
                // As the plug-in reads a forearm: twist_arm_1 at the elbow end, twist_arm_3 nearest the wrist.
                twist.localPosition = new Vector3(0f, 0f, -0.07f * (4 - t));
                bones.Add(twist);
            }
            List<GameObject> fingers = new List<GameObject>();
            for (int f = 0; f < 5; f++)
            {
                Transform parent = wrist;
                // Fingers fan out across the palm, the thumb beside the index; the palm faces the other hand.
                Vector3 at = f == 0 ? new Vector3(-0.02f * mirror, 0.035f, 0.03f) : new Vector3(0f, 0.045f - 0.022f * f, 0.09f);
                for (int j = 1; j <= 3; j++)
                {
                    Transform b = new GameObject(FingerNames[f] + "_" + j + "_" + side).transform;
                    b.SetParent(parent, false);
                    b.localPosition = j == 1 ? at : new Vector3(0f, 0f, f == 0 ? 0.03f : 0.035f - 0.005f * j);
                    fingers.Add(b.gameObject);
                    bones.Add(b);
                    parent = b;
                }
            }
            GameObject meshGo = new GameObject("Glove_" + side);
            meshGo.transform.SetParent(anim.transform, false);
            SkinnedMeshRenderer smr = meshGo.AddComponent<SkinnedMeshRenderer>();
            smr.bones = bones.ToArray();
            smr.sharedMesh = GloveMesh(bones, meshGo.transform);
            Material mat = new Material(Shader.Find("Alloy/Core"));
            mat.name = "GlovesTan3";
            Texture2D tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[64];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(194, 153, 107, 255);
            tex.SetPixels32(px);
            tex.Apply();
            tex.name = "GlovesTan3_basecolor";
            mat.SetTexture("_MainTex", tex);
            smr.sharedMaterial = mat;

            // The idle pose: targets in the glove's space that the fingers copy while the hand is empty, a slight curl.
            GameObject idle = new GameObject("IdlePose");
            idle.transform.SetParent(root.transform, false);
            HandPose idlePose = idle.AddComponent<HandPose>();
            GameObject[] targets = new GameObject[fingers.Count];
            for (int i = 0; i < fingers.Count; i++)
            {
                Transform t = new GameObject(fingers[i].name).transform;
                t.SetParent(idle.transform, false);
                Transform b = fingers[i].transform;
                t.position = b.position;
                t.rotation = b.rotation * Quaternion.AngleAxis(10f, Vector3.up * mirror);
                targets[i] = t.gameObject;
            }
            idlePose.Fingers = targets;

            // The physics hand, shown instead while the hand closes round an item without a pose.
            GameObject phys = new GameObject("HandPhys");
            phys.transform.SetParent(root.transform, false);
            phys.SetActive(false);

            HandsPoseSystem sys = root.AddComponent<HandsPoseSystem>();
            sys.isLeft = left;
            sys.hand = hand;
            sys.HandAnim = anim;
            sys.HandPhys = phys;
            sys.Fingers = fingers.ToArray();
            sys.idlePose = idlePose;
            root.AddComponent<JerryHand.HandsPalm>();
            return sys;
        }

        // Four vertices round each bone, weighted to it, with bind poses from where the bones stand now.
        static Mesh GloveMesh(List<Transform> bones, Transform meshT)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<BoneWeight> w = new List<BoneWeight>();
            List<int> tri = new List<int>();
            Matrix4x4[] bind = new Matrix4x4[bones.Count];
            for (int b = 0; b < bones.Count; b++)
            {
                bind[b] = bones[b].worldToLocalMatrix * meshT.localToWorldMatrix;
                int first = v.Count;
                for (int k = 0; k < 4; k++)
                {
                    Vector3 off = new Vector3((k & 1) == 0 ? -0.008f : 0.008f, (k & 2) == 0 ? -0.008f : 0.008f, 0.01f);
                    v.Add(meshT.InverseTransformPoint(bones[b].TransformPoint(off)));
                    uv.Add(new Vector2((b + 0.5f) / bones.Count, k / 4f));
                    w.Add(new BoneWeight { boneIndex0 = b, weight0 = 1f });
                }
                tri.AddRange(new[] { first, first + 2, first + 1, first + 1, first + 2, first + 3 });
            }
            Mesh m = new Mesh();
            m.name = "GlovesTan3_mesh";
            m.vertices = v.ToArray();
            m.uv = uv.ToArray();
            m.boneWeights = w.ToArray();
            m.bindposes = bind;
            m.triangles = tri.ToArray();
            m.RecalculateNormals();
            return m;
        }
    }
}

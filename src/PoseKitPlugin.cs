/*
 * Extends the glove system's hand posing for the game as a BepInEx plugin; this part of the
 * partial class holds the shared fields and config entries and implements the empty-hand pose, the
 * translucent ghost preview and the physics freeze. Empty-hand poses are loaded from
 * empty-hand.json into _empty, looked up by slot name, and written onto the glove system's idle
 * fingers, with snapshots so the original fingers can be restored or briefly read back. A ghost
 * focus comes either from a browser request or from the open VR editor panel, and the newer of the
 * two wins. UpdateGhost resolves that focus to a pose, finds the nearest matching weapon, builds
 * or reuses a hand mesh, parents it under the weapon's hand frame and then updates the freeze. The
 * freeze keeps one unheld object kinematic and puts its Rigidbody settings back when it stops
 * being shown. The static constructor fills the slot-name tables, texture property lists, VR
 * presets and panel colours before any instance code runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using FistVR;
using HarmonyLib;
using JerryGloves;
using UnityEngine;
using UnityEngine.UI;
using Sodalite.UiWidgets;
using Sodalite;

namespace GT3PoseKit
{
    [BepInPlugin(Guid, "GlovesTan3 PoseKit", Version)]
    [BepInProcess("h3vr.exe")]
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        // ---------------------------------------------------------------
        // Empty hand. When "Empty hand" is on, GlovesTan3's idle pose is replaced by the set made in the VR editor
        // under the Empty hand target (empty-hand.json). Left off, GlovesTan3's own idle pose is used.
        // ---------------------------------------------------------------
        private ConfigEntry<bool> _emptyEnabled;
        /// <summary>
        /// Reset to false whenever the empty-hand set is loaded or written to disk.
        /// </summary>
        private bool _emptyDirty;
        /// <summary>
        /// Order matters: EmptyPose takes the first gesture in this list that has a saved pose, so
        /// a saved Idle always wins over the others.
        /// </summary>
        internal static readonly string[] EmptyGestures = { "Idle", "ThumbsUp", "Grip", "FingerGun", "Point" };
        /// <summary>
        /// The ten slot names, each gesture in EmptyGestures followed by an L or R suffix for the
        /// hand.
        /// </summary>
        internal static readonly string[] EmptySlots = { "IdleL", "IdleR", "ThumbsUpL", "ThumbsUpR", "GripL", "GripR", "FingerGunL", "FingerGunR", "PointL", "PointR" };
        /// <summary>
        /// Maps a gesture name to the preset applied to the Idle pose to derive it; Idle has no
        /// entry because EmptyGesturePose returns the Idle pose unchanged for it.
        /// </summary>
        private static readonly Dictionary<string, string> GesturePreset;
        /// <summary>
        /// JSON of the whole empty-hand set at the time _gestureDefaults was last filled; when the
        /// current JSON differs, the cache is cleared.
        /// </summary>
        private string _gestureDefaultsKey;
        private const float GestureBlendTime = 0.08f;
        /// <summary>
        /// The focus last sent by the browser; _ghostBrowserCount numbers these requests so each
        /// gets a new version string.
        /// </summary>
        private GhostFocus _ghostBrowser;
        private int _ghostBrowserCount;
        private GameObject _ghostObj;
        private Mesh _ghostMesh;
        private Material _ghostMat;
        /// <summary>
        /// Frame instance id, slot and pose JSON that the current ghost mesh was built from; the
        /// mesh is rebuilt only when this changes.
        /// </summary>
        private string _ghostBuiltKey;
        /// <summary>
        /// The object the ghost stands on, with the time after which the nearest-object scan
        /// repeats and the set/target/magazine key that scan was made for.
        /// </summary>
        private FVRPhysicalObject _ghostOn;
        private float _ghostScanAt;
        private string _ghostScanKey;
        /// <summary>
        /// While set, UpdateFreeze holds the shown object still; _frozenWasKinematic and
        /// _frozenHadGravity keep its Rigidbody settings so they can be put back.
        /// </summary>
        internal bool _freezeOn;
        private FVRPhysicalObject _frozen;
        private Rigidbody _frozenRb;
        private bool _frozenWasKinematic;
        private bool _frozenHadGravity;
        private Texture2D _ghostTex;
        private string _ghostColourKey;
        private GameObject _ghostMagObj;
        private FVRFireArmMagazine _ghostMagFrom;
        private Material _ghostMagMat;
        private string _ghostMagColourKey;
        private ConfigEntry<ArmOrientation> _armMode;
        private ConfigEntry<float> _armRoll;
        private ConfigEntry<float> _armDrop;
        private ConfigEntry<string> _shoulderL;
        private ConfigEntry<string> _shoulderR;
        private bool _calibrating;
        private const float ModelFitTolerance = 0.01f;
        private static readonly string[] BaseProps;
        private static readonly string[] PackedProps;
        private static readonly string[] NormalProps;
        private static readonly string[] EmissionProps;
        private static readonly string[] ReportProps;
        private ConfigEntry<string> _skinName;
        private GloveSkin _skin;
        private bool _skinReported;
        private const string ExternalSkinsFolder = "GlovesTanSkins";
        private bool _skinsScanned;
        private const string SkinReadme = "PoseKit glove skins\n===================\n\nEach folder in here is one skin, and may also hold a glove model (see \"Custom glove models\" below). Choose it with [Glove skin] Skin in gt3posekit.loader.cfg, or pick one with the wrist menu\nbutton \"PoseKit: Glove skins\" (a tablet listing them all), or cycle through them with \"PoseKit: Next glove skin\". Skins from other mods are found too (see\n\"Releasing skins as your own mod\" below). \"PoseKit: Rescan Folders\" re-reads the files, so you\ncan export from your painting app and reload without restarting.\n\nPoseKit puts a new material on the gloves. GlovesTan3's own is Alloy/Core with a base colour and a normal map,\nbut its packed map (Metal(R) AO(G) Spec(B) Rough(A)) is empty. A texture skin starts as a copy of that material and\nreplaces whichever maps you provide, so a folder with only a packed map fills in the missing one and keeps the\nrest. There are two ways to make a skin:\n\n1. Texture files (no Unity needed)\n   Put PNG or JPG files in the folder. They're recognised by name:\n     *basecolor* / *albedo* / *diffuse*  base colour (sRGB)\n     *packed* / *alloy* / *materialmap*  Alloy packed map: R metallic, G ambient occlusion, B specularity,\n                                         A roughness (linear)\n     *normal*                            normal map (OpenGL / Unity style, Y+)\n     *emission* / *emissive*             emission\n   Use the same UV layout as the GlovesTan3 glove.\n\n   Optional skin.json in the same folder:\n     {\n       \"shader\": \"\",                      (empty: the glove's own shader, see glove-material.txt)\n       \"color\": [1, 1, 1, 1],             (tint)\n       \"normalScale\": 1,\n       \"emissionColor\": [1, 1, 1, 1],\n       \"floats\": [ { \"name\": \"_Roughness\", \"value\": 1 } ],\n       \"keywords\": [],\n       \"fresh\": false                    (true: start from the shader's defaults instead of the glove's material)\n     }\n\n2. A ready-made material (Unity 5.6)\n   Build an asset bundle containing your Material (with its shader) and put it in the folder as\n   <anything>.bundle, <anything>.assetbundle, or a file named skin. PoseKit uses that material as it is.\n\nReleasing skins as your own mod\n-------------------------------\nSkins don't have to live here. Ship them in your own mod inside a folder named GlovesTanSkins, one subfolder\nper skin (same contents as above), for example in your Thunderstore zip:\n    GlovesTanSkins/Camo/camo.bundle\n    GlovesTanSkins/Desert/desert_basecolor.png ...\nOnce installed it ends up somewhere under BepInEx/plugins, and PoseKit finds every GlovesTanSkins folder there\n(at game start, or with the wrist button \"PoseKit: Search for glove skins\"). The skin's name is its subfolder\nname; if two skins share a name, the mod's folder name is added in brackets. The mod needs no code. Players need\nPoseKit to wear the skins, so list it as a dependency if you want mod managers to install it too. Don't set the\nskin bundles up to be loaded by OtherLoader: PoseKit loads them itself, and Unity can't load one bundle twice.\n\nCustom glove models\n-------------------\nA skin folder can also hold a model of your own, as model.glb (glTF Binary). It replaces the glove's mesh while\nthe skin is worn, bound to GlovesTan3's own bones, so poses keep working. The skin's textures go on it (or the\nglove's own, if the skin has none), using the model's UVs.\n  1. In the browser editor's Glove skin tab, press \"Download glove rig\". You get both gloves with their armature.\n  2. Import it into Blender (File > Import > glTF 2.0), model or reshape your glove and weight paint it to the\n     armature's bones. Keep the bone names (L_05_..., R_05_...) and don't move bones in edit mode.\n  3. Export as glTF Binary (.glb) with your mesh and the armature, and add it to the skin in the editor (or put it\n     in the skin's folder as model.glb).\nOne mesh per hand; a file with only one hand changes only that glove. At most 65,000 vertices per hand.\n\napplied-material.txt lists the material a skin actually put on the gloves.\nglove-material.txt (written here when the gloves first appear) lists GlovesTan3's own shader and which of the\nusual texture slots it has, so you can see what the textures will be plugged into. The BepInEx log also says\nwhich slot each texture went to when a skin is applied.\n";
        private ConfigEntry<bool> _snapPosed;
        private FVRFireArm _recentGun;
        private float _magContextCleanup;
        private const float MagBlendIn = 0.08f;
        private const float MagHold = 0.22f;
        private const float MagBlendOut = 0.18f;
        private static readonly string[] EventKinds;
        private float _magWatchCleanup;
        private static readonly List<FVRFireArm> _slideReleased;
        private ConfigEntry<bool> _posedOnlyTnh;
        private ConfigEntry<bool> _posedOnlySr;
        /// <summary>
        /// BepInEx names the plugin's config file after this GUID, which gives
        /// gt3posekit.loader.cfg.
        /// </summary>
        public const string Guid = "gt3posekit.loader";
        public const string Version = "1.0.0";
        private const string InjectedName = "GT3PoseKit_HandPoseItem";
        /// <summary>
        /// The eight pose slots of a gun set; the same names are the first eight entries of
        /// VrGunSlots.
        /// </summary>
        private static readonly string[] Slots;
        private string _dir;
        private ConfigEntry<KeyCode> _keyCaptureL;
        private ConfigEntry<KeyCode> _keyCaptureR;
        private ConfigEntry<KeyCode> _keyReload;
        private ConfigEntry<KeyCode> _keyDumpRig;
        private ConfigEntry<KeyCode> _keyExportModel;
        private ConfigEntry<KeyCode> _keyOpenEditor;
        private ConfigEntry<KeyCode> _keyVrEditor;
        private ConfigEntry<bool> _exportMeshes;
        private ConfigEntry<bool> _bridgeEnabled;
        private ConfigEntry<bool> _allowLive;
        private ConfigEntry<bool> _autoCopy;
        private ConfigEntry<bool> _openOnStart;
        private ConfigEntry<bool> _supportEnabled;
        private ConfigEntry<bool> _ghostEnabled;
        private ConfigEntry<bool> _freezeDefault;
        private ConfigEntry<float> _autoCopyThreshold;
        private ConfigEntry<float> _supportRange;
        private ConfigEntry<float> _ghostOpacity;
        private ConfigEntry<string> _ghostColourL;
        private ConfigEntry<string> _ghostColourR;
        private const string SupportName = "GT3PoseKit_SupportGrip";
        private ConfigEntry<int> _maxMeshVerts;
        private ConfigEntry<int> _bridgePort;
        private ConfigEntry<int> _gloveTexSize;
        private ModelServer _server;
        private static readonly FieldInfo LockedOnForegripField;
        private static readonly MethodInfo RefreshPoseNowMethod;
        private HandsPoseSystem[] _systems;
        private static readonly FieldInfo LockedHpiField;
        private ConfigEntry<bool> _repoCheck;
        private ConfigEntry<string> _repoName;
        private RepoState _repoState;
        private object _repoPanelApi;
        private GameObject _repoPanel;
        private Text _repoText;
        private const string RepoOld = "GardaTec/PoseKit-Poses";
        private const string RepoNew = "GardaTec/PoseKit-Content";
        private const float RetainBlendTime = 0.1f;
        private ConfigEntry<bool> _latchInsert;
        private static FieldInfo _sfrRailed;
        private static bool _sfrLooked;
        private static IDictionary _hpGuides;
        private static FieldInfo _hpW;
        private static FieldInfo _hpPhase;
        private static FieldInfo _hpHooked;
        private static bool _hpLooked;
        private const float SeatHoldReach = 0.15f;
        private float _retainWatchCleanup;
        /// <summary>
        /// 24 × 1024 × 1024 = 25,165,824 bytes.
        /// </summary>
        private const long MaxSkinImage = 24L * 1024 * 1024;
        private static readonly string[] SkinKinds;
        private static readonly Dictionary<string, string> SkinKindFile;
        /// <summary>
        /// Twelve entries per page in four columns gives three rows per page.
        /// </summary>
        private const int TabletPerPage = 12;
        private const int TabletColumns = 4;
        private object _tabletApi;
        private GameObject _tablet;
        private Text _tabletTitle;
        private int _tabletPage;
        private VrPaint _tabletOwnPaint;
        private static readonly string[] VrGunSlots;
        private static readonly string[] VrOtherSlots;
        private static readonly string[] VrMagSlots;
        private static readonly Regex RackRe;
        private object _vrPanelApi;
        private GameObject _vrPanel;
        private Text _vrStatus;
        private FVRPhysicalObject _vrGun;
        private PoseSet _vrSet;
        private int _vrFinger;
        private int _vrKnuckle;
        private static readonly float[] VrSteps;
        private bool _vrDirty;
        private string _vrMagVar;
        private string _lastCapMagId;
        private static readonly Dictionary<string, float[][]> VrPresets;
        private static readonly Color ColNav;
        private static readonly Color ColPose;
        private static readonly Color ColPreset;
        private static readonly Color ColFinger;
        private static readonly Color ColKnuckle;
        private static readonly Color ColRotate;
        private static readonly Color ColMove;
        private static readonly Color ColTurn;
        private static readonly Color ColSession;
        private bool _vrAdjustMag;

        /// <summary>
        /// True only when the option is on, the glove system has idle fingers, and this hand's
        /// saved empty pose has exactly one joint per idle finger; a pose with any other joint
        /// count leaves GlovesTan3's idle in place. The null check covers calls made before
        /// BindEmptyConfig has run.
        /// </summary>
        internal bool EmptyPoseActive(HandsPoseSystem sys)
        {
            if (_emptyEnabled == null || !_emptyEnabled.Value || sys.idlePose == null || sys.idlePose.Fingers == null) return false;
            PoseData pd = EmptyPose(sys.isLeft);
            return pd != null && pd.joints.Length == sys.idlePose.Fingers.Length;
        }
        private string EmptyHandPath { get { return Path.Combine(_dir, "empty-hand.json"); } }
        /// <summary>
        /// Section "Empty hand", key "Enabled", on by default.
        /// </summary>
        private void BindEmptyConfig()
        {
            _emptyEnabled = Config.Bind("Empty hand", "Enabled", true,
                "Use your own empty-hand pose (made in the VR editor under the Empty hand target, saved in empty-hand.json) instead of GlovesTan3's idle pose. Off = GlovesTan3's own.");
        }
        /// <summary>
        /// Always starts from a new empty set, so a missing file, a parse error or a file without
        /// the format tag "gt3empty" leaves no poses at all. A null poses array is replaced with an
        /// empty one so the lookups can iterate it without checks. Read errors are logged, not
        /// thrown.
        /// </summary>
        private void LoadEmptyHand()
        {
            _empty = new EmptyHandSet();
            _emptyDirty = false;
            try
            {
                if (File.Exists(EmptyHandPath))
                {
                    EmptyHandSet set = JsonUtility.FromJson<EmptyHandSet>(File.ReadAllText(EmptyHandPath));
                    if (set != null && set.format == "gt3empty") { if (set.poses == null) set.poses = new PoseData[0]; _empty = set; }
                }
            }
            catch (Exception e) { Logger.LogError("Could not read empty-hand.json: " + e.Message); }
        }
        /// <summary>
        /// Pretty-printed JSON. Write errors are not caught here, and the dirty flag is cleared
        /// only after the write succeeds.
        /// </summary>
        private void SaveEmptyHand()
        {
            File.WriteAllText(EmptyHandPath, JsonUtility.ToJson(_empty, true));
            _emptyDirty = false;
        }
        /// <summary>
        /// Returns the first pose in saved order whose slot name matches exactly and that has at
        /// least one joint; later duplicates of the same slot are never reached.
        /// </summary>
        private PoseData EmptySlot(string slot)
        {
            if (_empty == null || _empty.poses == null) return null;
            foreach (PoseData pd in _empty.poses)
                if (pd != null && pd.slot == slot && pd.joints != null && pd.joints.Length > 0) return pd;
            return null;
        }
        // The first gesture pose saved for this hand, or null to keep GlovesTan3's own idle pose.
        private PoseData EmptyPose(bool left)
        {
            string hand = left ? "L" : "R";
            // For example, with only GripL saved, the left hand tries IdleL and ThumbsUpL, finds
            // nothing, and returns GripL.
            for (int i = 0; i < EmptyGestures.Length; i++)
            {
                PoseData pd = EmptySlot(EmptyGestures[i] + hand);
                if (pd != null) return pd;
            }
            return null;
        }

        /// <summary>
        /// Resolution order: the slot's own saved pose, then a pose derived from the same hand's
        /// Idle. That Idle is the saved one or, failing that, a capture of GlovesTan3's own idle
        /// fingers. Returns null only when neither exists.
        /// </summary>
        internal PoseData EmptyGesturePose(string slot)
        {
            PoseData own = EmptySlot(slot);
            if (own != null) return own;
            // A gesture with no pose of its own: the Idle pose of the same hand with the gesture's preset applied,
            // cached until the empty-hand set changes.
            bool left = slot.EndsWith("L");
            // Any slot not ending in "L" counts as right-handed; "ThumbsUpL" gives hand "L" and
            // gesture "ThumbsUp".
            string hand = left ? "L" : "R";
            PoseData idle = EmptySlot("Idle" + hand) ?? EmptyCapture(left, "Idle" + hand);
            string gesture = slot.Substring(0, slot.Length - 1);
            if (gesture == "Idle" || idle == null) return idle;
            // The key is the full serialised set, so saving or changing any empty-hand pose drops
            // every derived gesture; the set is serialised on each call that gets this far.
            string key = JsonUtility.ToJson(_empty);
            if (key != _gestureDefaultsKey) { _gestureDefaults.Clear(); _gestureDefaultsKey = key; }
            PoseData cached;
            if (_gestureDefaults.TryGetValue(slot, out cached)) return cached;
            VrRig rig = Rig(left);
            string preset;
            // Falls back to the plain Idle, without caching it, when there is no rig for that
            // hand, when Idle's joint count differs from the rig's n, or when the gesture has no
            // preset.
            if (rig == null || idle.joints.Length != rig.n || !GesturePreset.TryGetValue(gesture, out preset)) return idle;
            // The Idle is passed through the rig's ToLocal, the preset is applied to that result
            // in place, and FromLocal turns it back into a pose named after the requested slot.
            VrRig.Local lp = rig.ToLocal(idle);
            ApplyPreset(rig, lp, preset);
            PoseData made = rig.FromLocal(slot, lp);
            _gestureDefaults[slot] = made;
            return made;
        }
        // What an empty hand is showing: idle while the hand is open, else a grip, thumbs-up, point or finger gun
        // depending on whether the trigger and the thumb are in use.
        private static string GestureFor(FVRViveHand hand)
        {
            HandInput input = hand.Input;
            // Without the grip button, curls count as holding only when middle and ring are above
            // 0.65 and pinky above 0.5: curls of 0.7, 0.7, 0.6 hold, while 0.7, 0.7, 0.4 stay
            // Idle.
            bool holding = input.GripPressed || (input.FingerCurl_Middle > 0.65f && input.FingerCurl_Ring > 0.65f && input.FingerCurl_Pinky > 0.5f);
            if (!holding) return "Idle";
            // A trigger touch is enough to show the trigger hold.
            bool trigger = input.TriggerTouched || input.TriggerFloat > 0.1f || input.FingerCurl_Index > 0.6f;
            bool thumb = input.TouchpadTouched || input.Secondary2AxisInputTouched || input.AXButtonPressed || input.BYButtonPressed || input.TouchpadPressed || input.FingerCurl_Thumb > 0.5f;
            // Trigger and thumb in use gives Grip; trigger alone gives ThumbsUp; thumb alone gives
            // Point; neither gives FingerGun.
            if (trigger) return thumb ? "Grip" : "ThumbsUp";
            return thumb ? "Point" : "FingerGun";
        }

        /// <summary>
        /// Records each idle finger's local position and rotation so RestoreIdle can undo PoseIdle;
        /// null fingers leave default entries so indexes stay aligned with Fingers.
        /// </summary>
        private static IdleOriginal SnapshotIdle(HandsPoseSystem sys)
        {
            GameObject[] f = sys.idlePose.Fingers;
            IdleOriginal o = new IdleOriginal { p = new Vector3[f.Length], q = new Quaternion[f.Length] };
            for (int i = 0; i < f.Length; i++)
                if (f[i] != null) { o.p[i] = f[i].transform.localPosition; o.q[i] = f[i].transform.localRotation; }
            return o;
        }

        /// <summary>
        /// Writes back only as many fingers as both arrays cover, then clears applied so
        /// WithOriginalIdle knows there is nothing to undo.
        /// </summary>
        private static void RestoreIdle(HandsPoseSystem sys, IdleOriginal o)
        {
            GameObject[] f = sys.idlePose.Fingers;
            for (int i = 0; i < f.Length && i < o.p.Length; i++)
                if (f[i] != null) { f[i].transform.localPosition = o.p[i]; f[i].transform.localRotation = o.q[i]; }
            o.applied = false;
        }

        // Pose the live idle fingers from pd, parent first, each placed relative to the idle pose's own transform.
        private static void PoseIdle(HandsPoseSystem sys, PoseData pd)
        {
            GameObject[] f = sys.idlePose.Fingers;
            Transform origin = sys.idlePose.transform;
            Vector3[] wp = new Vector3[f.Length];
            Quaternion[] wr = new Quaternion[f.Length];
            for (int i = 0; i < f.Length; i++)
            {
                wp[i] = origin.position + origin.rotation * pd.joints[i].Pos;
                wr[i] = origin.rotation * pd.joints[i].Rot;
            }
            List<int> order = new List<int>();
            for (int i = 0; i < f.Length; i++) if (f[i] != null) order.Add(i);
            // Siblings may land in any order, since neither moves the other; Depth is recomputed
            // on each comparison.
            order.Sort((a, b) => Depth(f[a].transform).CompareTo(Depth(f[b].transform)));
            foreach (int i in order) { f[i].transform.position = wp[i]; f[i].transform.rotation = wr[i]; }
        }

        /// <summary>
        /// Number of ancestors up to the scene root, so a root object has depth 0.
        /// </summary>
        private static int Depth(Transform t) { int d = 0; while (t.parent != null) { t = t.parent; d++; } return d; }

        // GlovesTan3's own idle fingers, read as a capture local to the idlePose transform.
        private PoseData EmptyCapture(bool left, string slot)
        {
            HandsPoseSystem sys = FindSystem(left);
            if (sys == null || sys.idlePose == null || sys.idlePose.Fingers == null) return null;
            PoseData pd = null;
            WithOriginalIdle(sys, () =>
            {
                GameObject[] f = sys.idlePose.Fingers;
                Transform origin = sys.idlePose.transform;
                Quaternion inv = Quaternion.Inverse(origin.rotation);
                pd = new PoseData { slot = slot, joints = new Xf[f.Length] };
                for (int i = 0; i < f.Length; i++)
                {
                    if (f[i] == null) { pd.joints[i] = new Xf(); continue; }
                    pd.joints[i] = Xf.From(inv * (f[i].transform.position - origin.position), inv * f[i].transform.rotation);
                }
            });
            return pd;
        }

        /// <summary>
        /// With no snapshot for this system, or none currently applied, the action runs on the
        /// fingers as they are. Otherwise the original idle is restored for the action, and
        /// afterwards the live local transforms are put back. The finally block keeps the custom
        /// pose in place even when the action throws.
        /// </summary>
        private void WithOriginalIdle(HandsPoseSystem sys, Action a)
        {
            IdleOriginal o;
            if (sys == null || sys.idlePose == null || !_idleOriginals.TryGetValue(sys, out o) || !o.applied) { a(); return; }
            GameObject[] f = sys.idlePose.Fingers;
            Vector3[] keep = new Vector3[f.Length];
            Quaternion[] keepRot = new Quaternion[f.Length];
            for (int i = 0; i < f.Length; i++)
                if (f[i] != null) { keep[i] = f[i].transform.localPosition; keepRot[i] = f[i].transform.localRotation; }
            RestoreIdle(sys, o);
            try { a(); }
            finally
            {
                for (int i = 0; i < f.Length; i++)
                    if (f[i] != null) { f[i].transform.localPosition = keep[i]; f[i].transform.localRotation = keepRot[i]; }
                // Needed because RestoreIdle cleared the flag while the custom pose is now back on
                // the fingers.
                o.applied = true;
            }
        }

        // ---------------------------------------------------------------
        // Freeze
        // ---------------------------------------------------------------
        private string HandleFreezeRequest(string body)
        {
            FreezeRequest r = JsonUtility.FromJson<FreezeRequest>(body ?? "");
            if (r == null || r.format != "gt3freeze") throw new Exception("expected a gt3freeze request");
            SetFreeze(r.on);
            return "{\"ok\":true,\"freeze\":" + (_freezeOn ? "true" : "false") + "}";
        }

        // ---------------------------------------------------------------
        // Translucent preview of the selected pose
        // ---------------------------------------------------------------
        private string HandleGhostRequest(string body)
        {
            GhostRequest r = JsonUtility.FromJson<GhostRequest>(body ?? "");
            if (r == null || r.format != "gt3ghost") throw new Exception("expected a gt3ghost request");
            if (r.clear || r.set == null || string.IsNullOrEmpty(r.slot))
            {
                _ghostBrowser = null;
                return "{\"ok\":true,\"ghost\":false}";
            }
            _ghostBrowserCount++;
            _ghostBrowser = new GhostFocus
            {
                set = r.set, target = string.IsNullOrEmpty(r.target) ? "gun" : r.target,
                slot = r.slot, magId = string.IsNullOrEmpty(r.magId) ? null : r.magId,
                version = "b" + _ghostBrowserCount.ToString(), time = Time.time
            };
            // Names the object found by the previous UpdateGhost call; the scan for the new focus
            // has not happened yet.
            string on = _ghostOn != null ? _ghostOn.gameObject.name : "";
            return "{\"ok\":true,\"ghost\":true,\"on\":\"" + Esc(on) + "\"}";
        }

        // The pose shown in the world: whichever of the VR editor's choice and the browser's changed last.
        private GhostFocus CurrentGhostFocus()
        {
            GhostFocus vr = null;
            // The VR focus counts only while the panel is active in the hierarchy and has a set;
            // the "empty" target never produces a ghost.
            if (_vrPanel != null && _vrPanel.activeInHierarchy && _vrSet != null && _vrTarget != "empty")
                vr = new GhostFocus
                {
                    set = _vrSet, target = _vrTarget, slot = _vrSlot,
                    magId = _vrTarget == "mag" ? _vrMagVar : null,
                    time = _vrFocusTime, version = null
                };
            // On equal times the VR editor's focus wins.
            if (vr != null && (_ghostBrowser == null || vr.time >= _ghostBrowser.time)) return vr;
            return _ghostBrowser;
        }

        /// <summary>
        /// Each call hides everything when the option is off or there is no focus, resolves the
        /// pose, and rescans for the nearest matching object at most every 0.5 s. Palmed-magazine
        /// errors are caught so the hand ghost still updates. The mesh is rebuilt only when its key
        /// changes, and the freeze target follows whatever the ghost ends up on.
        /// </summary>
        private void UpdateGhost()
        {
            if (!_ghostEnabled.Value) { HideGhost(); return; }
            GhostFocus f = CurrentGhostFocus();
            if (f == null || f.set == null) { HideGhost(); return; }
            PoseData data = FindPose(PosesFor(f.set, f.target, f.magId), f.slot);
            // Retain slots on a magazine set may have no hand pose and still show the palmed
            // magazine.
            bool palmOnly = f.target == "mag" && f.slot != null && f.slot.StartsWith("Retain");
            if (data == null && !palmOnly) { HideGhost(); return; }
            // A null magazine id concatenates as empty, so a gun focus gives a key like
            // "<set>|gun|".
            string key = SetKey(f.set) + "|" + f.target + "|" + f.magId;
            // Also rescans at once when the followed object is gone or the focus has moved to
            // another set, target or magazine.
            if (_ghostOn == null || key != _ghostScanKey || Time.time > _ghostScanAt)
            {
                _ghostOn = NearestMatch(f.set, f.target == "mag", f.magId);
                _ghostScanKey = key;
                _ghostScanAt = Time.time + 0.5f;
            }
            if (_ghostOn == null) { HideGhost(); return; }
            // The palmed magazine.
            try { UpdateGhostMag(f, _ghostOn, data); }
            catch (Exception e) { HideGhostMag(); if (_ghostWarned.Add("ghostmag:" + e.Message)) Logger.LogWarning("Ghost palmed magazine: " + e.Message); }
            if (data == null)
            {
                // A retain slot with no hand pose: only the palmed magazine is shown.
                if (_ghostObj != null && _ghostObj.activeSelf) _ghostObj.SetActive(false);
                UpdateFreeze(_ghostOn);
                return;
            }
            bool left = f.slot.EndsWith("L");

            // The hand is parented under the weapon's hand frame, with the frame's world scale undone.
            Transform frame = GhostFrame(_ghostOn, f.set, f.target);
            if (frame == null) { HideGhost(); return; }
            // The frame's instance id makes a different weapon of the same set rebuild; the pose
            // JSON makes any joint edit rebuild.
            string buildKey = frame.GetInstanceID().ToString() + "|" + f.slot + "|" + JsonUtility.ToJson(data);
            if (buildKey != _ghostBuiltKey || _ghostObj == null)
            {
                // On failure the old key is kept, so the next call tries the build again.
                if (!BuildGhostMesh(left, data)) { HideGhost(); return; }
                _ghostBuiltKey = buildKey;
            }
            // Re-parented only when the frame changes; passing false for worldPositionStays puts
            // the ghost at the frame's origin.
            if (_ghostObj.transform.parent != frame)
            {
                _ghostObj.transform.SetParent(frame, false);
                _ghostObj.transform.localPosition = Vector3.zero;
                _ghostObj.transform.localRotation = Quaternion.identity;
            }
            Vector3 s = frame.lossyScale;
            // Set on every call rather than only when re-parented, so it follows any later change
            // of the frame's world scale.
            _ghostObj.transform.localScale = new Vector3(SafeInv(s.x), SafeInv(s.y), SafeInv(s.z));
            ApplyGhostColour(left);
            if (!_ghostObj.activeSelf) _ghostObj.SetActive(true);
            UpdateFreeze(_ghostOn);
        }

        /// <summary>
        /// Keeps the built mesh for reuse and lets go of any frozen object.
        /// </summary>
        private void HideGhost()
        {
            if (_ghostObj != null && _ghostObj.activeSelf) _ghostObj.SetActive(false);
            HideGhostMag();
            UpdateFreeze(null);
        }

        // ---------------------------------------------------------------
        // Freeze. While on, the weapon the ghost is standing on is made kinematic without gravity, as long as it is
        // not held or in a quickbelt slot; its previous physics settings are put back when it is released.
        // ---------------------------------------------------------------
        private void UpdateFreeze(FVRPhysicalObject showing)
        {
            // A magazine loaded into a gun freezes the gun instead.
            if (showing != null && showing.transform.parent != null)
            {
                // The search starts at the parent so only an enclosing firearm is found.
                FVRFireArm loaded = showing.transform.parent.GetComponentInParent<FVRFireArm>();
                if (loaded != null) showing = loaded;
            }
            FVRPhysicalObject want = null;
            if (_freezeOn && showing != null && !showing.IsHeld && showing.QuickbeltSlot == null) want = showing;
            // Nothing to do when the same object is already frozen with its Rigidbody still
            // present, or when nothing is frozen and nothing is wanted.
            if (want == _frozen && (want == null || _frozenRb != null)) return;
            if (_frozen != null && _frozenRb != null) { _frozenRb.isKinematic = _frozenWasKinematic; _frozenRb.useGravity = _frozenHadGravity; }
            _frozen = null;
            _frozenRb = null;
            if (want == null) return;
            Rigidbody rb = want.GetComponent<Rigidbody>();
            if (rb == null) return;
            _frozen = want;
            _frozenRb = rb;
            _frozenWasKinematic = rb.isKinematic;
            _frozenHadGravity = rb.useGravity;
            // Clearing the motion first means the body starts at rest when its settings are put
            // back.
            if (!rb.isKinematic) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            rb.useGravity = false;
            rb.isKinematic = true;
        }

        /// <summary>
        /// Turning on only sets the flag, and the next UpdateGhost call freezes the shown object;
        /// turning off releases it at once.
        /// </summary>
        private void SetFreeze(bool on)
        {
            _freezeOn = on;
            if (!on) UpdateFreeze(null);
        }

        /// <summary>
        /// Measures from the VR panel when it is open, else from the player's head, and returns
        /// null when there is no player body. Each call goes through every FVRPhysicalObject in the
        /// scene, which UpdateGhost throttles. Inactive objects are skipped and the smallest
        /// squared distance wins.
        /// </summary>
        private FVRPhysicalObject NearestMatch(PoseSet set, bool magazine, string magId = null)
        {
            Vector3 at;
            if (_vrPanel != null && _vrPanel.activeInHierarchy) at = _vrPanel.transform.position;
            else
            {
                FVRPlayerBody body = GM.CurrentPlayerBody;
                if (body == null || body.Head == null) return null;
                at = body.Head.position;
            }
            FVRPhysicalObject best = null;
            float bestDist = float.MaxValue;
            foreach (FVRPhysicalObject o in UnityEngine.Object.FindObjectsOfType<FVRPhysicalObject>())
            {
                if (o == null || !o.gameObject.activeInHierarchy) continue;
                bool match = magazine ? MatchesMagazine(o, set, magId) : MatchesGun(o, set);
                if (!match) continue;
                float d = (o.transform.position - at).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = o; }
            }
            return best;
        }

        // Guns only: a magazine never matches, whatever its item id or object name.
        private static bool MatchesGun(FVRPhysicalObject o, PoseSet set)
        {
            // Item ids are checked before object names; both compares ignore case but need the
            // whole string, so a name with any suffix does not match.
            if (o is FVRFireArmMagazine || set.match == null) return false;
            string itemId = o.ObjectWrapper != null ? o.ObjectWrapper.ItemID : null;
            if (!string.IsNullOrEmpty(itemId) && set.match.itemIds != null)
                foreach (string id in set.match.itemIds)
                    if (string.Equals(id, itemId, StringComparison.OrdinalIgnoreCase)) return true;
            if (set.match.objectNames != null)
                foreach (string name in set.match.objectNames)
                    if (string.Equals(name, o.gameObject.name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Runs once before the class is first used, so every static table below is filled before
        /// any instance code reads it.
        /// </summary>
        static PoseKitPlugin()
        {
            GesturePreset = new Dictionary<string, string> { { "ThumbsUp", "ThumbsUp" }, { "Grip", "Grip" }, { "FingerGun", "FingerGun" }, { "Point", "Point" } };
            // Texture slots are tried in order and the first the material has takes the texture: the packed map is
            // Alloy's _SpecTex on the glove's own shader, the Standard shader's metallic map elsewhere.
            BaseProps = new[] { "_MainTex" };
            PackedProps = new[] { "_SpecTex", "_MetallicGlossMap" };
            NormalProps = new[] { "_BumpMap" };
            EmissionProps = new[] { "_EmissionMap" };
            ReportProps = new[] { "_Color", "_MainTex", "_SpecTex", "_MetallicGlossMap", "_Metal", "_Metallic", "_Specularity",
                "_Roughness", "_Glossiness", "_Occlusion", "_BumpMap", "_BumpScale", "_EmissionMap", "_EmissionColor", "_Cutoff" };
            // These names are the prefixes of the MagRelease and SlideRelease slots in VrGunSlots.
            EventKinds = new[] { "MagRelease", "SlideRelease" };
            _slideReleased = new List<FVRFireArm>();
            Slots = new[] { "IdleL", "IdleR", "ForeL", "ForeR", "FireStartL", "FireStartR", "FireEndL", "FireEndR" };
            // AccessTools.Field returns null when the glove system has no such field.
            LockedHpiField = AccessTools.Field(typeof(HandsPoseSystem), "lockedHpi");
            // Five kinds; "model" has no entry in SkinKindFile.
            SkinKinds = new[] { "base", "packed", "normal", "emission", "model" };
            // Each stem is one SkinMapKind recognises again as the same kind.
            SkinKindFile = new Dictionary<string, string> { { "base", "basecolor" }, { "packed", "packed" }, { "normal", "normal" }, { "emission", "emission" } };
            VrGunSlots = new[] { "IdleL", "IdleR", "ForeL", "ForeR", "FireStartL", "FireStartR", "FireEndL", "FireEndR",
                "MagReleaseL", "MagReleaseR", "SlideReleaseL", "SlideReleaseR" };
            VrOtherSlots = new[] { "IdleL", "IdleR", "ForeL", "ForeR" };
            VrMagSlots = new[] { "IdleL", "IdleR", "RetainL", "RetainR", "InsertL", "InsertR" };
            // Case-insensitive substring match, so names such as "SlideHandle" or "ChargingHandle"
            // match; "charg" covers both charge and charging.
            RackRe = new Regex("slide|bolt|handle|charg|pump|rack|cocking", RegexOptions.IgnoreCase);
            // Degrees for Step and the turns, millimetres for Move; index 1 is the starting "Step 5".
            VrSteps = new[] { 1f, 5f, 15f };
            // Rows: fingers base/mid/tip, thumb base/mid/tip, index (null: as the fingers), extra thumb spread.
            // The thumb closes over the curled fingers mostly by its spread (toward the little finger), with small curls;
            // a negative spread stands it up on the index's side.
            VrPresets = new Dictionary<string, float[][]>
            {
                { "Open", new[] { new[] { 0f, 0f, 0f }, new[] { 0f, 0f, 0f }, null, new[] { 0f } } },
                { "Relaxed", new[] { new[] { 20f, 25f, 15f }, new[] { 10f, 10f, 5f }, null, new[] { 5f } } },
                { "Grip", new[] { new[] { 55f, 65f, 40f }, new[] { 15f, 20f, 15f }, null, new[] { 45f } } },
                { "Fist", new[] { new[] { 85f, 100f, 70f }, new[] { 5f, 15f, 10f }, null, new[] { 60f } } },
                { "Point", new[] { new[] { 85f, 100f, 70f }, new[] { 5f, 15f, 10f }, new[] { 0f, 0f, 0f }, new[] { 60f } } },
                { "Trigger", new[] { new[] { 70f, 80f, 50f }, new[] { 10f, 15f, 10f }, new[] { 35f, 45f, 25f }, new[] { 25f } } },
                // The gestures' own shapes: a fist with the thumb out, and a fist with the index and thumb out.
                { "ThumbsUp", new[] { new[] { 85f, 100f, 70f }, new[] { 0f, 0f, 0f }, null, new[] { -60f } } },
                { "FingerGun", new[] { new[] { 85f, 100f, 70f }, new[] { 0f, 0f, 0f }, new[] { 0f, 0f, 0f }, new[] { -45f } } }
            };
            // Button colours for each group of VR panel controls, given as 24-bit hex RGB values.
            ColNav = Hex(0x3A4A5C);
            ColPose = Hex(0x2E7D4F);
            ColPreset = Hex(0x5B4A8A);
            ColFinger = Hex(0x2F6E8E);
            ColKnuckle = Hex(0x3F7F7A);
            ColRotate = Hex(0x9A5B2E);
            ColMove = Hex(0x7A6A2A);
            ColTurn = Hex(0x8A3E5A);
            ColSession = Hex(0x555555);
        }

        // A message for the player: the loader shows this level on screen.
        private void Notify(string message)
        {
            Logger.LogMessage(message);
        }

        // Hands[0] is the left hand; null when there is no player or no such hand.
        private static FVRViveHand FindHand(bool left)
        {
            // Needs at least two hands; index 1 is the right hand.
            FVRMovementManager mm = GM.CurrentMovementManager;
            if (mm == null || mm.Hands == null || mm.Hands.Length < 2) return null;
            return mm.Hands[left ? 0 : 1];
        }
    }
}

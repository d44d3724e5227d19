/*
 * Holds the plugin's long-lived state as fields and defines the small classes that state is made
 * of, and builds the button grid of the pose update window. Most caches are keyed by a scene
 * object (a SkinnedMeshRenderer, a HandsPoseSystem), by an int, by a bool or by a string. String
 * keys for items, names and skins ignore case. The [Serializable] classes are plain data carriers
 * for requests and repository listings, and VrPaint gives every button built here the same
 * two-tone colouring. Because the fields are shared across the partial class, other members read
 * and mutate them between frames.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Configuration;
using FistVR;
using JerryGloves;
using Sodalite.UiWidgets;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Not readonly, unlike the collections around it, so the whole set can be replaced rather
        /// than only edited.
        /// </summary>
        EmptyHandSet _empty = new EmptyHandSet();
        readonly Dictionary<HandsPoseSystem, IdleOriginal> _idleOriginals = new Dictionary<HandsPoseSystem, IdleOriginal>();
        /// <summary>
        /// Dictionaries keyed by bool hold at most two entries, one per key value, and are filled
        /// lazily as each key is first used.
        /// </summary>
        readonly Dictionary<bool, EmptyLive> _emptyLive = new Dictionary<bool, EmptyLive>();
        readonly Dictionary<string, PoseData> _gestureDefaults = new Dictionary<string, PoseData>();
        /// <summary>
        /// Starts at -1 so it reads as never set until real time is stored in it.
        /// </summary>
        float _vrFocusTime = -1f;
        readonly Dictionary<bool, GloveHand> _ghostGlove = new Dictionary<bool, GloveHand>();
        readonly HashSet<string> _ghostWarned = new HashSet<string>();
        readonly Dictionary<SkinnedMeshRenderer, ModelSwap> _modelSwaps = new Dictionary<SkinnedMeshRenderer, ModelSwap>();
        readonly HashSet<SkinnedMeshRenderer> _modelFailed = new HashSet<SkinnedMeshRenderer>();
        /// <summary>
        /// Starts true so the first skin pass runs without waiting for anything to mark it dirty.
        /// </summary>
        bool _skinDirty = true;
        readonly Dictionary<SkinnedMeshRenderer, Material[]> _skinOriginals = new Dictionary<SkinnedMeshRenderer, Material[]>();
        /// <summary>
        /// Skin lookups use OrdinalIgnoreCase, so two names differing only in case map to the same
        /// entry and the later write wins.
        /// </summary>
        readonly Dictionary<string, string> _skinDirs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _skinSource = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<int, FVRFireArm> _magLastGun = new Dictionary<int, FVRFireArm>();
        readonly Dictionary<int, MagWatch> _magWatch = new Dictionary<int, MagWatch>();
        readonly HashSet<string> _posedOnlyTold = new HashSet<string>();
        /// <summary>
        /// Item ids and set names share one PoseSet type but live in separate maps, so a set can be
        /// found by either key independently.
        /// </summary>
        readonly Dictionary<string, PoseSet> _byItemId = new Dictionary<string, PoseSet>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, PoseSet> _byName = new Dictionary<string, PoseSet>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, List<PoseSet>> _magById = new Dictionary<string, List<PoseSet>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, List<PoseSet>> _magByType = new Dictionary<string, List<PoseSet>>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<int> _checked = new HashSet<int>();
        /// <summary>
        /// Starts at -10 rather than 0, so a check of elapsed time against it already passes at
        /// startup.
        /// </summary>
        float _systemsAt = -10f;
        readonly Dictionary<bool, HandPoseItem> _supportOn = new Dictionary<bool, HandPoseItem>();
        readonly List<Injected> _injected = new List<Injected>();
        readonly Dictionary<string, PoseSet> _similarCache = new Dictionary<string, PoseSet>(StringComparer.OrdinalIgnoreCase);
        readonly List<RepoUpdate> _repoUpdates = new List<RepoUpdate>();
        readonly Dictionary<string, GameObject> _repoButtons = new Dictionary<string, GameObject>();
        readonly Dictionary<bool, SeatHold> _seatHold = new Dictionary<bool, SeatHold>();
        readonly Dictionary<int, RetainWatch> _retainWatch = new Dictionary<int, RetainWatch>();
        List<string> _tabletNames = new List<string>();
        readonly List<GameObject> _tabletSkinButtons = new List<GameObject>();
        readonly List<VrPaint> _tabletSkinPaints = new List<VrPaint>();
        readonly Dictionary<string, GameObject> _tabletNav = new Dictionary<string, GameObject>();
        readonly Dictionary<string, Text> _vrLabels = new Dictionary<string, Text>();
        /// <summary>
        /// The VR editor starts on the gun target, slot IdleR and step index 1. The message starts
        /// empty and the undo list is a list of strings.
        /// </summary>
        string _vrTarget = "gun";
        string _vrSlot = "IdleR";
        int _vrStepIndex = 1;
        bool _vrCoupleTip = true;
        string _vrMsg = "";
        readonly List<string> _vrUndo = new List<string>();
        readonly Dictionary<bool, VrRig> _vrRigs = new Dictionary<bool, VrRig>();
        readonly Dictionary<string, VrPaint> _vrPaints = new Dictionary<string, VrPaint>();

        // The button grid of the pose update window.
        void BuildRepoButtons(GridLayoutWidget g)
        {
            // The 504.5714 width is two 249.2857 cells plus one 6 spacing, so the two columns
            // exactly fill the rect.
            Place(g.RectTransform, 0.07f, new Vector2(504.5714f, 108f), new Vector2(0f, -111.42857f));
            g.LayoutGroup.spacing = new Vector2(6f, 6f);
            g.LayoutGroup.cellSize = new Vector2(249.2857f, 51f);
            g.LayoutGroup.startCorner = GridLayoutGroup.Corner.UpperLeft;
            g.LayoutGroup.startAxis = GridLayoutGroup.Axis.Horizontal;
            g.LayoutGroup.childAlignment = TextAnchor.UpperCenter;
            // With a fixed column count of 2 and a horizontal start axis, the five buttons fill
            // left to right, giving sync | replace, later | skip, then close alone on the third
            // row.
            g.LayoutGroup.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            g.LayoutGroup.constraintCount = 2;
            // Local helper shared by every button: it sets text sizing, wires the click, adds an
            // outline, paints the button and records it under its key.
            Action<string, string, Color, Action> add = (key, label, colour, onClick) =>
                g.AddChild<ButtonWidget>(b =>
                {
                    b.ButtonText.text = label;
                    b.ButtonText.fontSize = 18;
                    b.ButtonText.resizeTextForBestFit = true;
                    b.ButtonText.resizeTextMinSize = 8;
                    b.ButtonText.resizeTextMaxSize = 18;
                    b.AddButtonListener((s, e) =>
                    {
                        // An exception from a handler is caught here, logged in full and shown in
                        // the panel as its message, so one failing action does not escape the UI
                        // listener.
                        try
                        {
                            onClick();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("Pose update window: " + ex);
                            SetRepoPanel("Error: " + ex.Message, null);
                        }
                    });
                    // Reuses an Outline already on the label before adding one, so a label never
                    // carries two outlines.
                    Outline outline = b.ButtonText.gameObject.GetComponent<Outline>();
                    if (outline == null) outline = b.ButtonText.gameObject.AddComponent<Outline>();
                    outline.effectColor = new Color(0f, 0f, 0f, 0.65f);
                    outline.effectDistance = new Vector2(1f, -1f);
                    // Apply(false) paints the resting colour; the highlighted shades are set on
                    // the pointable at the same time.
                    new VrPaint { pointable = b.Pointable, image = b.ButtonImage, text = b.ButtonText, colour = colour }.Apply(false);
                    // Keyed by the string given to add, so a later button with the same key
                    // replaces the earlier GameObject in the map.
                    _repoButtons[key] = b.gameObject;
                });
            // The two sync buttons differ only in the flag passed to SyncRepo. "Not now" and
            // "Close" run the same CloseRepoPanel action.
            add("sync", "Sync now", ColPose, () => SyncRepo(false));
            add("replace", "Sync + replace mine", ColRotate, () => SyncRepo(true));
            add("later", "Not now", ColSession, CloseRepoPanel);
            add("skip", "Skip this update", ColSession, SkipRepoUpdate);
            add("close", "Close", ColSession, CloseRepoPanel);
        }

        /// <summary>
        /// Parallel arrays of positions and rotations, plus a flag recording whether they have been
        /// applied.
        /// </summary>
        class IdleOriginal
        {
            public Vector3[] p;
            public Quaternion[] q;
            public bool applied;
        }

        /// <summary>
        /// Per-key state of the empty-hand display: the transforms currently shown, the gesture
        /// name and a blend value.
        /// </summary>
        class EmptyLive
        {
            public Xf[] shown;
            public string gesture;
            public float blend;
        }

        /// <summary>
        /// Public and serializable so requests can be built from serialized data; clear and set are
        /// separate fields so a request can clear without carrying a set.
        /// </summary>
        [Serializable]
        public class GhostRequest
        {
            public string format;
            public bool clear;
            public string target;
            public string slot;
            public PoseSet set;
            public string magId;
        }

        class GhostFocus
        {
            public PoseSet set;
            public string target;
            public string slot;
            public string version;
            public string magId;
            public float time;
        }

        [Serializable]
        public class FreezeRequest
        {
            public string format;
            public bool on;
        }

        /// <summary>
        /// Keeps the renderer's original mesh next to the mesh swapped in, plus a list of renderers
        /// hidden during the swap.
        /// </summary>
        class ModelSwap
        {
            public SkinnedMeshRenderer smr;
            public Mesh orig;
            public Mesh mesh;
            public bool offscreen;
            public ArmRig arm;
            public readonly List<Renderer> hidden = new List<Renderer>();
        }

        class ArmBone
        {
            public Transform t;
            public Vector3 localPos;
            public Quaternion localRot;
            public Quaternion offset;
            public float roll;
            public bool moved;
            /// <summary>
            /// A dist of -1 marks a distance not yet measured.
            /// </summary>
            public float dist = -1f;
        }

        class ArmRig
        {
            public Transform hand;
            public bool left;
            public Vector3 thumbLocal;
            public readonly List<ArmBone> bones = new List<ArmBone>();
        }

        /// <summary>
        /// Holds textures, an optional bundle material and a map from each source material to the
        /// material built from it, so a material is built once per source.
        /// </summary>
        class GloveSkin
        {
            public string name;
            public string error;
            public Texture2D baseColor;
            public Texture2D packed;
            public Texture2D normal;
            public Texture2D emission;
            public AssetBundle bundle;
            public Material bundleMat;
            public bool reported;
            public bool texturesFromBundle;
            public Glb.Model model;
            public SkinInfo info = new SkinInfo();
            public readonly Dictionary<Material, Material> built = new Dictionary<Material, Material>();
        }

        class MagWatch
        {
            public FVRFireArm gun;
            public FVRFireArmMagazine last;
            public bool left;
            public string kind;
            public int preview;
            public string previewKind;
            /// <summary>
            /// A start of -1 marks a watch whose timer has not begun.
            /// </summary>
            public float start = -1f;
        }

        /// <summary>
        /// Wraps the array in a class with one field, a, so the array can be serialized as a field
        /// of an object.
        /// </summary>
        [Serializable]
        class PoseList
        {
            public PoseData[] a;
        }

        [Serializable]
        class PalmedList
        {
            public PalmedMag[] a;
        }

        class Injected
        {
            public HandPoseItem hpi;
            public Transform parent;
            public PoseSet set;
            public string target;
            public string magId;
            public bool foreFromIdle;
            public Xf frame;
        }

        /// <summary>
        /// Field names, including download_url, stay as written because serializers that fill
        /// [Serializable] classes match fields by name; renaming one would leave it empty.
        /// </summary>
        [Serializable]
        public class RepoEntry
        {
            public string name;
            public string type;
            public string sha;
            public string download_url;
        }

        [Serializable]
        class RepoListing
        {
            public RepoEntry[] items;
        }

        [Serializable]
        public class RepoFileState
        {
            public string name;
            public string sha;
            public string localFile;
            public string localHash;
        }

        [Serializable]
        public class RepoState
        {
            public string repo;
            /// <summary>
            /// Initialised to an empty list, so a freshly created state can be appended to without
            /// a null check.
            /// </summary>
            public List<RepoFileState> files = new List<RepoFileState>();
        }

        class RepoUpdate
        {
            public RepoEntry entry;
            public string text;
            public PoseSet set;
            public string key;
            public bool conflict;
            /// <summary>
            /// The overlap list starts empty, so it can be counted or appended to without checking
            /// for null.
            /// </summary>
            public List<string> overlapping = new List<string>();
        }

        /// <summary>
        /// Result holder with text or error and a done flag, so a caller can poll until done is
        /// set.
        /// </summary>
        class Fetched
        {
            public string text;
            public string error;
            public bool done;
        }

        class SeatHold
        {
            public Injected e;
            public FVRFireArmMagazine mag;
            public bool left;
        }

        class RetainWatch
        {
            public FVRFireArmMagazine mag;
            public float weight;
            public float insert;
            public bool left;
            public bool latched;
            public bool wasRailed;
            public Vector3 hpiPos;
            public Vector3 vizPos;
            /// <summary>
            /// Rotations start at identity because an unset Quaternion is all zeros, which is not a
            /// valid rotation.
            /// </summary>
            public Quaternion hpiRot = Quaternion.identity;
            public Quaternion vizRot = Quaternion.identity;
        }

        class VrPaint
        {
            public FVRPointableButton pointable;
            public Image image;
            public Text text;
            public Color colour;

            /// <summary>
            /// Active buttons are lifted 30% toward white. For colour (0.2, 0.4, 0.6) that gives
            /// (0.44, 0.58, 0.72). The selected colour is lifted a further 15% toward white.
            /// </summary>
            public void Apply(bool active)
            {
                // With colour (0.2, 0.4, 0.6) and active false, unselected stays (0.2, 0.4, 0.6)
                // and selected becomes (0.32, 0.49, 0.66). Alpha is lerped toward 1 as well.
                Color unselected = active ? Color.Lerp(colour, Color.white, 0.3f) : colour;
                Color selected = Color.Lerp(unselected, Color.white, 0.15f);
                // Each target is checked for null on its own, so a VrPaint with only an image or
                // only text still applies. The label is white in both states.
                if (pointable != null)
                {
                    pointable.ColorUnselected = unselected;
                    pointable.ColorSelected = selected;
                }
                if (image != null) image.color = unselected;
                if (text != null) text.color = Color.white;
            }
        }
    }
}

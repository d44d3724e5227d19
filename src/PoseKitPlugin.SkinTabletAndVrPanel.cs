/*
 * Lists the glove skins on disk for the HUD, runs a paged tablet for choosing the worn skin,
 * checks whether a free hand is close enough to steady a held gun, and keeps the VR pose editor's
 * panel and editing state. Both the HUD list and the tablet call ScanSkins and then read
 * SkinNames. Choosing a skin writes _skinName and sets _skinDirty. Each Sodalite panel is created
 * lazily through a LockablePanel whose Configure handler builds the widgets into lists that the
 * refresh methods read later. The VR editor's state is the gun in _vrGun, its copied pose set in
 * _vrSet, and the current _vrTarget, _vrSlot and _vrMagVar. TargetArray and SetTargetArray send
 * each read and write to the matching pose array in the set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using FistVR;
using HarmonyLib;
using JerryGloves;
using Sodalite.Api;
using Sodalite.UiWidgets;
using UnityEngine;
using UnityEngine.UI;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        // --------------------------------------------------------- HUD ---

        // The skins found, and which one the player wants, for the HUD's list to fill in without its own scan.
        private SkinList ListSkins()
        {
            // Scans first, as OpenSkinTablet also does, so skins added or removed since the last
            // scan show up here.
            ScanSkins();
            List<SkinEntry> skins = new List<SkinEntry>();
            foreach (string name in SkinNames())
            {
                string dir = KnownSkinDir(name);
                // A name whose folder can't be resolved is left out, rather than listed with no
                // files.
                if (dir == null) continue;
                string source;
                // A skin with no recorded source gets an empty string, and the next line needs
                // that empty string before it can count the skin as this mod's own.
                SkinEntry sk = new SkinEntry { name = name, source = _skinSource.TryGetValue(name, out source) ? source : "" };
                // Its own folder sits directly in this mod's skins folder.
                sk.own = sk.source == "" && string.Equals(Path.GetFullPath(Path.GetDirectoryName(dir)).TrimEnd('\\', '/'), Path.GetFullPath(SkinsDir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
                List<SkinFileEntry> list = new List<SkinFileEntry>();
                // Any error while reading the folder or parsing skin.json is swallowed. The skin
                // is still added with the files gathered before the error, and hasInfo stays false
                // if the metadata didn't load.
                try
                {
                    foreach (string file in Directory.GetFiles(dir))
                    {
                        string fn = Path.GetFileName(file), low = fn.ToLowerInvariant();
                        // The check runs on the lowercased name, so "Gloves.Bundle" or "SKIN" also
                        // mark the skin as holding an asset bundle.
                        if (low.EndsWith(".bundle") || low.EndsWith(".assetbundle") || low == "skin") sk.bundle = true;
                        string kind = SkinMapKind(fn);
                        // Only files that SkinMapKind recognises are listed, each with its size in
                        // bytes. Other files are skipped.
                        if (kind != null) list.Add(new SkinFileEntry { file = fn, kind = kind, bytes = new FileInfo(file).Length });
                    }
                    string meta = Path.Combine(dir, "skin.json");
                    if (File.Exists(meta))
                    {
                        SkinInfo info = JsonUtility.FromJson<SkinInfo>(File.ReadAllText(meta));
                        if (info != null) { sk.info = info; sk.hasInfo = true; }
                    }
                }
                catch { }
                sk.files = list.ToArray();
                skins.Add(sk);
            }
            // current is never null: an unset skin name becomes "", the same value the tablet
            // treats as the player's own skin.
            return new SkinList { current = _skinName.Value ?? "", skins = skins.ToArray() };
        }

        // ------------------------------------------------ skin tablet ---

        // The tablet lets the player pick the glove skin: a Sodalite lockable panel, hung in front of the head and
        // below it, with one button per skin found. It is only built the first time it opens.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OpenSkinTablet()
        {
            // The LockablePanel is kept in _tabletApi across openings. On the first call the cast
            // gives null, so a new panel is made and BuildSkinTablet is hooked to Configure before
            // GetOrCreatePanel runs.
            LockablePanel lp = _tabletApi as LockablePanel;
            if (lp == null)
            {
                lp = new LockablePanel();
                lp.Configure += BuildSkinTablet;
                _tabletApi = lp;
            }
            _tablet = lp.GetOrCreatePanel();
            _tablet.SetActive(true);
            Transform head = GM.CurrentPlayerBody.Head;
            // Only the horizontal part of the gaze is used, so the tablet stays upright. Looking
            // straight up or down leaves almost nothing, and world forward stands in so Normalize
            // never gets a zero vector.
            Vector3 fwd = head.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            // The tablet sits 0.6 m ahead of the head and 0.15 m below it.
            _tablet.transform.position = head.position + fwd * 0.6f - Vector3.up * 0.15f;
            // The tablet's forward matches the flattened gaze and its up is world up, so it stays
            // level however the head is tilted.
            _tablet.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up);
            // Rescans on every opening, so skin folders added while the game runs appear without a
            // restart.
            ScanSkins();
            _tabletNames = SkinNames();
            // Open on the page holding the worn skin, so what is in use is the first thing seen.
            int i = _tabletNames.FindIndex(n => string.Equals(n, _skinName.Value, StringComparison.OrdinalIgnoreCase));
            // The page is the worn skin's index divided by the page size. With 12 per page, index
            // 14 opens page 1. The player's own skin ("") is not in the list, so it opens page 0.
            _tabletPage = i < 0 ? 0 : i / TabletPerPage;
            RefreshSkinTablet();
        }

        /// <summary>
        /// NoInlining keeps this method separate from its callers, so the Sodalite widget types it
        /// uses are resolved only when it runs. It is the Configure handler, and it clears the
        /// three lists first so a rebuilt panel keeps no references to the old buttons.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildSkinTablet(GameObject panel)
        {
            _tabletSkinButtons.Clear();
            _tabletSkinPaints.Clear();
            _tabletNav.Clear();
            // If the canvas can't be found, nothing is built and _tabletSkinButtons stays empty,
            // so RefreshSkinTablet returns at once and the tablet shows blank.
            Transform canvas = panel.transform.Find("OptionsCanvas_0_Main/Canvas");
            if (canvas == null)
            {
                Logger.LogError("Glove skin tablet: panel canvas not found");
                return;
            }
            // Grid height in canvas units. The title sits half of it plus 60 above the centre,
            // about 174.4, just above the grid's top edge.
            float gridH = 228.85715f;
            // The heading, then a grid of the skin buttons and another of the buttons that page between them.
            UiWidget.CreateAndConfigureWidget<TextWidget>(canvas.gameObject, (TextWidget tw) =>
            {
                Place(tw.GetComponent<RectTransform>(), 1f, new Vector2(1100, 100), new Vector2(0, gridH / 2f + 60f));
                _tabletTitle = tw.Text;
                _tabletTitle.resizeTextMaxSize = 20;
                _tabletTitle.horizontalOverflow = HorizontalWrapMode.Overflow;
            });
            // Both the skin buttons and the paging buttons are set up the same way, and every
            // click is passed to RunTabletClick with its action.
            Action<ButtonWidget, string, Color, Action> setup = (bw, label, col, act) =>
            {
                bw.ButtonText.text = label;
                bw.ButtonImage.color = col;
                bw.AddButtonListener((w, e) => RunTabletClick(act));
            };
            UiWidget.CreateAndConfigureWidget<GridLayoutWidget>(canvas.gameObject, (GridLayoutWidget grid) =>
            {
                Place(grid.GetComponent<RectTransform>(), 1f, new Vector2(1100, gridH), Vector2.zero);
                // Rows are the page size divided by the column count, rounded up. With 12 per page
                // in 4 columns that gives 3 rows.
                grid.SetGrid(TabletColumns, (TabletPerPage + TabletColumns - 1) / TabletColumns);
                for (int i = 0; i < TabletPerPage; i++)
                {
                    // The loop index is copied into a local so each button's lambda captures its
                    // own slot number. Capturing i directly would give every button its final
                    // value.
                    int slot = i;
                    grid.AddChild((ButtonWidget bw) => AddTabletSkinButton(bw, slot, setup));
                }
            });
            // RefreshSkinTablet later shows or hides whatever _tabletNav holds under "prev" and
            // "next". A key that is missing is simply skipped.
            UiWidget.CreateAndConfigureWidget<GridLayoutWidget>(canvas.gameObject, (GridLayoutWidget grid) => BuildTabletNav(grid, setup));
        }

        // The page count, never below one so the title reads "page 1 of 1" while there is nothing to show.
        private int TabletPages { get { return Math.Max(1, (_tabletNames.Count + TabletPerPage - 1) / TabletPerPage); } }

        // Fills the open panel's buttons from the current page and shows which skin is being worn.
        private void RefreshSkinTablet()
        {
            // An empty button list means the panel was never built or its canvas was missing, so
            // there is nothing to fill.
            if (_tabletSkinButtons.Count == 0) return;
            // The list can shrink between scans. If page 1 was open with 13 names and a rescan
            // leaves 10, the page count drops to 1 and the page is clamped back to 0.
            _tabletPage = Mathf.Clamp(_tabletPage, 0, TabletPages - 1);
            string cur = _skinName.Value ?? "";
            for (int i = 0; i < _tabletSkinButtons.Count; i++)
            {
                // Button i shows the name at page × page size + i. With 12 per page, button 2 on
                // page 1 shows index 14.
                int idx = _tabletPage * TabletPerPage + i;
                bool has = idx < _tabletNames.Count;
                // On the last page, buttons past the end of the list are hidden rather than left
                // with old labels.
                _tabletSkinButtons[i].SetActive(has);
                if (has)
                {
                    bool wearing = string.Equals(_tabletNames[idx], cur, StringComparison.OrdinalIgnoreCase);
                    VrPaint p = _tabletSkinPaints[i];
                    p.text.text = _tabletNames[idx];
                    // The worn skin is painted ColPose and the rest ColNav. As everywhere else
                    // here, the name comparison ignores case.
                    p.colour = wearing ? ColPose : ColNav;
                    p.Apply(wearing);
                }
            }
            // The button for the player's own skin is painted separately and is highlighted when
            // the stored name is empty.
            if (_tabletOwnPaint != null)
            {
                bool usingOwn = cur == "";
                _tabletOwnPaint.colour = usingOwn ? ColPose : ColSession;
                _tabletOwnPaint.Apply(usingOwn);
            }
            // Arrow buttons only where there is somewhere to go.
            GameObject b;
            if (_tabletNav.TryGetValue("prev", out b)) b.SetActive(_tabletPage > 0);
            if (_tabletNav.TryGetValue("next", out b)) b.SetActive(_tabletPage < TabletPages - 1);
            if (_tabletTitle != null)
            {
                string wornName = cur == "" ? "GlovesTan3's own" : cur;
                // With no names found, the title tells the player which folder to fill. Otherwise
                // the page part is added only when there is more than one page.
                _tabletTitle.text = _tabletNames.Count == 0
                    ? "No glove skins found. Add folders to " + SkinsDir
                    : "Glove skins (" + _tabletNames.Count + ")" + (TabletPages > 1 ? ", page " + (_tabletPage + 1) + " of " + TabletPages : "") + ". Wearing: " + wornName;
            }
        }

        private void PickTabletSkin(int slot)
        {
            // Uses the same index formula as the refresh. A slot past the end of the list does
            // nothing.
            int idx = _tabletPage * TabletPerPage + slot;
            if (idx < _tabletNames.Count) SetTabletSkin(_tabletNames[idx]);
        }

        // Puts a named skin on, noting the change, and refreshes the panel.
        private void SetTabletSkin(string name)
        {
            // Only a real change marks _skinDirty, so picking the skin already worn just refreshes
            // the panel. A name that differs only in case is treated as the same and is not
            // rewritten.
            if (!string.Equals(_skinName.Value ?? "", name, StringComparison.OrdinalIgnoreCase))
            {
                _skinName.Value = name;
                _skinDirty = true;
            }
            RefreshSkinTablet();
        }

        // ------------------------------------------------ support hand ---

        internal bool SupportShowing(bool left)
        {
            HandPoseItem item;
            // A side counts as showing only when _supportOn has an entry for it and that entry
            // isn't null.
            return _supportOn.TryGetValue(left, out item) && item != null;
        }

        // Whether the free hand's palm is near enough the gun hand's palm; a little more slack once it is showing.
        private bool WithinSupportRange(FVRFireArm gun, FVRViveHand freeHand, bool alreadyShowing)
        {
            // Falls back to the hand's own transform when no palm transform is set, on either
            // hand.
            Vector3 gunPalm = gun.m_hand.PalmTransform != null ? gun.m_hand.PalmTransform.position : gun.m_hand.transform.position;
            Vector3 freePalm = freeHand.PalmTransform != null ? freeHand.PalmTransform.position : freeHand.transform.position;
            // The configured range is clamped between 0.01 and 0.15 m, the reach within which H3VR stabilises. Once
            // the hand is already showing, it gets 25% more, so a range of 0.08 becomes 0.1 and
            // the hand does not flicker on and off at the edge.
            float reach = Mathf.Clamp(_supportRange.Value, 0.01f, 0.15f) * (alreadyShowing ? 1.25f : 1f);
            return Vector3.Distance(gunPalm, freePalm) <= reach;
        }

        private static bool StabilizingWith(FVRFireArm gun, FVRViveHand freeHand)
        {
            // True only when the gun is held, the free hand is the holding hand's OtherHand, the
            // free hand holds nothing, and the game itself reports two-hand stabilisation. The
            // null checks come before the member reads they protect.
            return gun != null && gun.IsHeld && gun.m_hand != null && gun.m_hand.OtherHand == freeHand
                && freeHand != null && freeHand.CurrentInteractable == null && gun.IsTwoHandStabilized();
        }

        // -------------------------------------------- the VR editor (hands) ---

        private void OpenVrEditor(FVRViveHand hand)
        {
            // Needs the pose system for at least one side. Without one, only a notice is shown and
            // no panel opens.
            if (FindSystem(true) == null && FindSystem(false) == null)
            {
                Notify("Spawn the GlovesTan3 gloves first (Wrist menu > Custom buttons > Tan Gloves?)");
                return;
            }
            // If Sodalite can't be loaded or the panel fails to build, the error is logged and
            // shown, and the editor stops before any gun is taken.
            try
            {
                ShowVrPanel(hand);
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not open the VR editor: " + ex);
                Notify("Could not open the VR editor (Sodalite missing?)");
                return;
            }
            // A gun is picked up only when none is being edited, so reopening the panel keeps the
            // current gun and its edits.
            if (_vrGun == null) VrUseHeldGun(hand);
            VrRefresh();
        }

        // Opens the panel in front of the pointing hand, or else in front of the head, turned to face the head.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowVrPanel(FVRViveHand hand)
        {
            // Lazily creates the LockablePanel and hooks BuildVrPanel to it, the same way the skin
            // tablet does.
            LockablePanel lp = _vrPanelApi as LockablePanel;
            if (lp == null)
            {
                lp = new LockablePanel();
                lp.Configure += BuildVrPanel;
                _vrPanelApi = lp;
            }
            _vrPanel = lp.GetOrCreatePanel();
            _vrPanel.SetActive(true);
            Transform pointer = hand != null && hand.PointingTransform != null ? hand.PointingTransform : null;
            FVRPlayerBody body = GM.CurrentPlayerBody;
            Transform head = body != null ? body.Head : null;
            // Placement tries three things in turn: 0.35 m along the pointing hand's direction,
            // then 0.6 m along the head's unflattened forward, and if neither exists the panel
            // stays where it was.
            Vector3 pos = pointer != null ? pointer.position + pointer.forward * 0.35f
                : head != null ? head.position + head.forward * 0.6f
                : _vrPanel.transform.position;
            _vrPanel.transform.position = pos;
            if (head != null)
            {
                // Halving the vertical part tilts the panel only half as much as the direct line.
                // A panel 0.4 m below the eyes and 0.6 m ahead faces as if it were 0.2 m below.
                // When the panel is too close to the head for a direction, the rotation is left
                // alone.
                Vector3 look = pos - head.position;
                look.y *= 0.5f;
                if (look.sqrMagnitude > 1e-6f) _vrPanel.transform.rotation = Quaternion.LookRotation(look.normalized, Vector3.up);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildVrPanel(GameObject panel)
        {
            // Cleared so VrRefresh never writes to widgets left over from an earlier panel.
            _vrLabels.Clear();
            _vrPaints.Clear();
            Transform canvas = panel.transform.Find("OptionsCanvas_0_Main/Canvas");
            if (canvas == null)
            {
                Logger.LogError("VR editor: panel canvas not found");
                return;
            }
            // The status line, then the full button grid whose labels and paints VrRefresh reads by key.
            UiWidget.CreateAndConfigureWidget<TextWidget>(canvas.gameObject, BuildVrStatus);
            float gridH = 420f;
            UiWidget.CreateAndConfigureWidget<GridLayoutWidget>(canvas.gameObject, (GridLayoutWidget grid) => BuildVrGrid(grid, gridH));
        }

        private static Color Hex(int rgb)
        {
            // Turns a 0xRRGGBB value into an opaque Color, one byte per channel. 0xFF8000 gives
            // (1, about 0.502, 0, 1), and any bits above the low 24 are ignored.
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
        }

        private static void Place(RectTransform rt, float scale, Vector2 size, Vector2 pos)
        {
            // Resets rotation and local position before sizing. The anchored position is
            // multiplied by the scale, so offsets are given in unscaled units.
            rt.localScale = new Vector3(scale, scale, scale);
            rt.localRotation = Quaternion.identity;
            rt.localPosition = Vector3.zero;
            rt.sizeDelta = size;
            rt.anchoredPosition = pos * scale;
        }

        // Runs a panel button's action, showing any error on the panel instead of losing it, then refreshes.
        private void VrClick(Action action)
        {
            // The refresh runs after both success and failure, so an error message stored in
            // _vrMsg appears on the panel at once.
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _vrMsg = "Error: " + ex.Message;
                Logger.LogError("VR editor: " + ex);
            }
            VrRefresh();
        }

        /// <summary>
        /// Slot names end in "L" or "R", and anything not ending in "L" counts as the right side.
        /// </summary>
        private bool SideLeft { get { return _vrSlot.EndsWith("L"); } }

        // Takes the gun in the other hand (or, failing that, in any hand) as what the editor works on, loading its
        // saved pose set or starting a new one.
        private void VrUseHeldGun(FVRViveHand clicking)
        {
            FVRMovementManager mm = GM.CurrentMovementManager;
            FVRPhysicalObject held = null;
            if (mm != null && mm.Hands != null)
            {
                // The first pass skips the clicking hand and the second takes any hand. The check
                // keeps the first object found, but a magazine gives way to the next hand's gun.
                foreach (FVRViveHand hand in mm.Hands)
                    if (hand != null && hand != clicking && (held == null || held is FVRFireArmMagazine)) held = RootObject(hand.CurrentInteractable);
                foreach (FVRViveHand hand in mm.Hands)
                    if (hand != null && (held == null || held is FVRFireArmMagazine)) held = RootObject(hand.CurrentInteractable);
            }
            // A magazine alone can't be edited as a gun, so the editor keeps its current state and
            // only sets the message.
            if (held == null || held is FVRFireArmMagazine)
            {
                _vrMsg = "Hold a gun, then press Use held gun";
                return;
            }
            // Before the editor switches to a different object, unsaved edits on the previous one
            // are saved.
            if (_vrDirty && _vrGun != null && held != _vrGun) VrSave();
            _vrGun = held;
            FVRObject wrapper = held.ObjectWrapper;
            PoseSet saved = FindSet(held);
            if (saved != null)
            {
                // The JSON round trip makes an independent copy, so edits don't touch the stored
                // set until it is saved.
                _vrSet = JsonUtility.FromJson<PoseSet>(JsonUtility.ToJson(saved));
            }
            else
            {
                // A new set matches on the item ID when the wrapper has one, and otherwise on the
                // object's name. The display name has "(Clone)" removed, but objectNames keeps the
                // name exactly as it is.
                _vrSet = new PoseSet
                {
                    format = "gt3poses",
                    version = 2,
                    name = wrapper != null && !string.IsNullOrEmpty(wrapper.DisplayName) ? wrapper.DisplayName : held.gameObject.name.Replace("(Clone)", ""),
                    match = new MatchData
                    {
                        itemIds = wrapper != null && !string.IsNullOrEmpty(wrapper.ItemID) ? new[] { wrapper.ItemID } : new string[0],
                        objectNames = wrapper == null || string.IsNullOrEmpty(wrapper.ItemID) ? new[] { held.gameObject.name } : new string[0]
                    },
                    hasTrigger = true,
                    poses = new PoseData[0],
                    parts = new PartPoses[0],
                    magazine = new MagazinePoses()
                };
            }
            // Sets loaded from disk may lack these parts. They are filled in here so later code
            // can read them without null checks.
            if (_vrSet.magazine == null) _vrSet.magazine = new MagazinePoses();
            if (_vrSet.pump == null) _vrSet.pump = new PumpPoses();
            if (_vrSet.pump.poses == null) _vrSet.pump.poses = new PoseData[0];
            _vrDirty = false;
            // A pump-action gun's foregrip is its pump: foregrip poses saved for it move onto the pump.
            FVRAlternateGrip pump = FindPump(held.transform);
            // Foregrip poses move only when the pump has no poses yet and the gun set has foregrip
            // poses. Only the Idle results from ForeOnPump go to the pump, and every ForeL and
            // ForeR entry is then removed from the gun's poses.
            if (pump != null && !HasPoses(_vrSet.pump.poses) && HasForePoses(_vrSet.poses))
            {
                List<PoseData> idle = new List<PoseData>();
                foreach (PoseData pd in ForeOnPump(_vrSet.poses, ToGunSpace(held.transform, HpiParent(pump))))
                    if (pd.slot.StartsWith("Idle")) idle.Add(pd);
                _vrSet.pump.poses = idle.ToArray();
                List<PoseData> rest = new List<PoseData>();
                foreach (PoseData pd in _vrSet.poses)
                    if (pd != null && pd.slot != "ForeL" && pd.slot != "ForeR") rest.Add(pd);
                _vrSet.poses = rest.ToArray();
                _vrDirty = true;
            }
            FVRFireArm firearm = held as FVRFireArm;
            // A firearm's set with no magazine types gets the gun's own magazine type as its
            // single entry.
            if (firearm != null && (_vrSet.magazine.magazineTypes == null || _vrSet.magazine.magazineTypes.Length == 0))
                _vrSet.magazine.magazineTypes = new[] { firearm.MagazineType.ToString() };
            if (_vrSet.poses == null) _vrSet.poses = new PoseData[0];
            if (_vrSet.parts == null) _vrSet.parts = new PartPoses[0];
            // A new gun starts on the gun target with no magazine variant. Undo history and cached
            // hand rigs from the previous gun are dropped.
            _vrTarget = "gun";
            _vrMagVar = null;
            _vrUndo.Clear();
            _vrRigs.Clear();
            _vrMsg = saved != null ? "Editing the saved poses for " + _vrSet.name : "New pose set for " + _vrSet.name;
            if (_vrDirty)
            {
                // Only the pump migration leaves the set dirty at this point. It is applied at
                // once so the hands show the moved poses, but nothing is written until Save.
                VrApply();
                _vrMsg += ". Pump-action gun: Foregrip poses moved to Pump (Save to keep)";
            }
        }

        // The hand rig for one side, built once from the original idle pose and kept.
        private VrRig Rig(bool left)
        {
            VrRig rig;
            // Rigs are cached per side in _vrRigs until the next gun is taken. A missing pose
            // system returns null without caching, so a later call tries again.
            if (_vrRigs.TryGetValue(left, out rig)) return rig;
            HandsPoseSystem sys = FindSystem(left);
            if (sys == null) return null;
            bool unused;
            GameObject[] src = PoseSource(sys, out unused);
            // The rig is built inside WithOriginalIdle, and the result is assigned to rig from
            // within the callback.
            WithOriginalIdle(sys, () =>
            {
                rig = VrRig.Build(BuildRig(left, src), sys.idlePose != null ? sys.idlePose.Fingers : null, left);
            });
            _vrRigs[left] = rig;
            return rig;
        }

        // Everything the editor can pose: the gun, its parts (racking ones first), its pump, its magazine, an empty hand.
        private List<string> VrTargets()
        {
            // The order is gun, parts, pump, magazine, then empty hand. With no gun only "empty"
            // is listed, because the FVRFireArm type test fails on null.
            List<string> targets = new List<string>();
            if (_vrGun != null)
            {
                targets.Add("gun");
                Transform root = _vrGun.transform;
                List<FVRInteractiveObject> parts = new List<FVRInteractiveObject>();
                foreach (FVRInteractiveObject io in _vrGun.GetComponentsInChildren<FVRInteractiveObject>(true))
                    if (IsPart(io, root)) parts.Add(io);
                parts.Sort((x, y) =>
                {
                    // Parts whose type name plus object name match RackRe sort first. Parts within
                    // each group are ordered by name, compared ordinally.
                    int rx = RackRe.IsMatch(x.GetType().Name + x.name) ? 0 : 1;
                    int ry = RackRe.IsMatch(y.GetType().Name + y.name) ? 0 : 1;
                    if (rx == ry) return string.Compare(x.name, y.name, StringComparison.Ordinal);
                    return rx - ry;
                });
                foreach (FVRInteractiveObject io in parts)
                    targets.Add("part:" + RelPath(root, io.transform));
                if (FindPump(root) != null) targets.Add("pump");
            }
            if (_vrGun is FVRFireArm) targets.Add("mag");
            targets.Add("empty");
            return targets;
        }

        private string[] VrSlots()
        {
            // Parts and the pump share VrOtherSlots.
            switch (_vrTarget)
            {
                case "gun": return VrGunSlots;
                case "empty": return EmptySlots;
                case "mag": return VrMagSlots;
                default: return VrOtherSlots;
            }
        }

        // Steps through the targets, with each magazine variant as a target of its own after the shared magazine.
        private void VrCycleTarget(int dir)
        {
            List<string> all = new List<string>();
            foreach (string t in VrTargets())
            {
                all.Add(t);
                if (t == "mag")
                    foreach (string id in VrMagVariantIds()) all.Add("mag|" + id);
            }
            // The current position is looked for with its variant first. If that isn't in the
            // list, the plain target is used, and failing that index 0.
            string cur = _vrTarget == "mag" && _vrMagVar != null ? "mag|" + _vrMagVar : _vrTarget;
            int i = all.IndexOf(cur);
            if (i < 0) i = Math.Max(0, all.IndexOf(_vrTarget));
            // Adding the count before the modulo keeps the index non-negative. Stepping back from
            // 0 in a list of 5 gives 4.
            string next = all[(i + dir + all.Count) % all.Count];
            if (next.StartsWith("mag|"))
            {
                _vrTarget = "mag";
                // Cuts off the four-character "mag|" to leave the variant's item ID.
                _vrMagVar = next.Substring(4);
                _vrMsg = FindVariant(_vrSet.magazine, _vrMagVar) != null
                    ? "Poses for " + MagName(_vrMagVar) + " only. Slots it doesn't have use Magazine (all)"
                    : "Separate poses for " + MagName(_vrMagVar) + ": they start as a copy of Magazine (all). Edit or capture a slot to begin";
            }
            else
            {
                _vrTarget = next;
                _vrMagVar = null;
                if (next == "mag" && _vrSet != null && _vrSet.magazine != null && _vrSet.magazine.variants != null && _vrSet.magazine.variants.Length != 0)
                    _vrMsg = "Shared poses for every magazine without poses of its own";
            }
            // When the new target has no slot with the current name, the editor falls back to Idle
            // on the same side.
            if (Array.IndexOf(VrSlots(), _vrSlot) < 0) _vrSlot = "Idle" + (SideLeft ? "L" : "R");
        }

        private static string MagName(string itemId)
        {
            string name = DisplayNameOf(itemId);
            return !string.IsNullOrEmpty(name) ? name : itemId;
        }

        // The magazine variants: those the set already has, then the gun's own magazine and any held ones that fit it.
        private List<string> VrMagVariantIds()
        {
            List<string> ids = new List<string>();
            // Membership ignores case, so IDs that differ only in capitals count once.
            Func<string, bool> known = id => ids.Exists(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
            if (_vrSet != null && _vrSet.magazine != null && _vrSet.magazine.variants != null)
            {
                foreach (MagazineVariant v in _vrSet.magazine.variants)
                    if (v != null && v.itemIds != null && v.itemIds.Length != 0 && !string.IsNullOrEmpty(v.itemIds[0]) && !known(v.itemIds[0]))
                        ids.Add(v.itemIds[0].Trim());
            }
            FVRFireArm gun = _vrGun as FVRFireArm;
            if (gun == null) return ids;
            List<FVRFireArmMagazine> mags = new List<FVRFireArmMagazine>();
            if (gun.Magazine != null) mags.Add(gun.Magazine);
            FVRMovementManager mm = GM.CurrentMovementManager;
            if (mm != null && mm.Hands != null)
            {
                foreach (FVRViveHand hand in mm.Hands)
                {
                    FVRFireArmMagazine mag = hand != null ? RootObject(hand.CurrentInteractable) as FVRFireArmMagazine : null;
                    if (mag != null) mags.Add(mag);
                }
            }
            foreach (FVRFireArmMagazine mag in mags)
            {
                string id = MagItemId(mag);
                // The gun's loaded magazine comes first, then any held magazines, and only those
                // whose MagazineType matches the gun's.
                if (!string.IsNullOrEmpty(id) && mag.MagazineType == gun.MagazineType && !known(id)) ids.Add(id);
            }
            return ids;
        }

        // The variant being edited; with create, one is added as a copy of the shared magazine poses if missing.
        private MagazineVariant VrVariant(bool create)
        {
            // Returns null when no magazine variant is being edited, and also when there is no set
            // or magazine data.
            if (_vrSet == null || _vrSet.magazine == null || string.IsNullOrEmpty(_vrMagVar)) return null;
            MagazineVariant variant = FindVariant(_vrSet.magazine, _vrMagVar);
            if (variant == null && create)
            {
                // DeepCopy keeps the new variant from sharing pose objects with the shared
                // magazine poses it starts from.
                variant = DeepCopy(new MagazineVariant
                {
                    name = MagName(_vrMagVar),
                    itemIds = new[] { _vrMagVar },
                    poses = _vrSet.magazine.poses ?? new PoseData[0],
                    palmed = _vrSet.magazine.palmed ?? new PalmedMag[0]
                });
                List<MagazineVariant> list = new List<MagazineVariant>(_vrSet.magazine.variants ?? new MagazineVariant[0]);
                list.Add(variant);
                _vrSet.magazine.variants = list.ToArray();
            }
            return variant;
        }

        private void VrCycleSlot(int dir)
        {
            string[] slots = VrSlots();
            // A slot that isn't in the list is treated as index 0 before stepping.
            int i = Math.Max(0, Array.IndexOf(slots, _vrSlot));
            _vrSlot = slots[(i + dir + slots.Length) % slots.Length];
            // Stepping onto a foregrip slot on a gun with a pump jumps to the pump's Idle slot on
            // the same side: ForeL becomes IdleL.
            if (_vrTarget == "gun" && _vrSlot.StartsWith("Fore") && GunHasPump())
            {
                _vrTarget = "pump";
                _vrSlot = "Idle" + _vrSlot.Substring(4);
                _vrMsg = "Pump-action gun: its foregrip is the Pump";
            }
        }

        private bool VrReady()
        {
            // The empty-hand target needs no gun or pose set.
            if (_vrTarget == "empty") return true;
            if (_vrGun == null || _vrSet == null)
            {
                _vrMsg = "Hold a gun, then press Use held gun (or pick the Empty hand target)";
                return false;
            }
            return true;
        }

        private PoseData[] TargetArray(string target, bool create)
        {
            // The empty hand's poses live in _empty, separate from any gun's set.
            if (target == "empty") return _empty.poses;
            if (_vrSet == null) return null;
            if (target == "gun") return _vrSet.poses;
            // With a variant chosen, MagPoses looks up that variant's poses. Otherwise the shared
            // magazine poses are returned.
            if (target == "mag") return _vrMagVar == null ? _vrSet.magazine.poses : MagPoses(_vrSet.magazine, _vrMagVar);
            if (target == "pump") return _vrSet.pump.poses;
            // Any other target is taken to be a part: the "part:" prefix is cut off, and a part
            // with no entry yet gives null.
            string path = target.Substring(5);
            foreach (PartPoses part in _vrSet.parts)
                if (part.path == path) return part.poses;
            return null;
        }

        private void SetTargetArray(string target, PoseData[] arr)
        {
            if (target == "empty") { _empty.poses = arr; return; }
            if (target == "gun") { _vrSet.poses = arr; return; }
            if (target == "mag")
            {
                // Writing to a variant creates it first if needed, and then stores a deep copy of
                // the given array.
                if (_vrMagVar != null) VrVariant(true).poses = DeepCopy(new MagazineVariant { poses = arr }).poses;
                else _vrSet.magazine.poses = arr;
                return;
            }
            if (target == "pump") { _vrSet.pump.poses = arr; return; }
            string path = target.Substring(5);
            foreach (PartPoses part in _vrSet.parts)
            {
                if (part.path == path) { part.poses = arr; return; }
            }
            // A part without poses yet: record its type and name alongside its path.
            string type = "", name = path;
            if (_vrGun != null)
            {
                Transform root = _vrGun.transform;
                foreach (FVRInteractiveObject io in _vrGun.GetComponentsInChildren<FVRInteractiveObject>(true))
                {
                    if (IsPart(io, root) && RelPath(root, io.transform) == path)
                    {
                        type = io.GetType().Name;
                        name = io.name;
                        break;
                    }
                }
            }
            List<PartPoses> parts = new List<PartPoses>(_vrSet.parts);
            parts.Add(new PartPoses { name = name, path = path, type = type, poses = arr });
            // The new part is added at the end, so the order of existing parts in the set doesn't
            // change.
            _vrSet.parts = parts.ToArray();
        }

        private PoseData GetSlot(string slot)
        {
            // Returns the first pose with a matching slot name in the current target's array, or
            // null if there is none.
            PoseData[] arr = TargetArray(_vrTarget, false);
            if (arr != null)
                foreach (PoseData pd in arr)
                    if (pd != null && pd.slot == slot) return pd;
            return null;
        }

        private void PutSlot(PoseData pd)
        {
            // Keeps every other slot and drops any older entries for this slot, plus any null
            // entries. The new pose is added last, so each slot ends up with one entry.
            List<PoseData> list = new List<PoseData>();
            PoseData[] arr = TargetArray(_vrTarget, false);
            if (arr != null)
                foreach (PoseData other in arr)
                    if (other != null && other.slot != pd.slot) list.Add(other);
            list.Add(pd);
            SetTargetArray(_vrTarget, list.ToArray());
        }

        private void RemoveSlot(string slot)
        {
            // Removing rewrites the array through SetTargetArray even when the slot wasn't there.
            // On a magazine variant target, that creates the variant if it is missing.
            List<PoseData> list = new List<PoseData>();
            PoseData[] arr = TargetArray(_vrTarget, false);
            if (arr != null)
                foreach (PoseData other in arr)
                    if (other != null && other.slot != slot) list.Add(other);
            SetTargetArray(_vrTarget, list.ToArray());
        }
    }
}

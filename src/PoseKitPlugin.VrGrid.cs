/*
 * Builds the in-VR widget panels: the skin tablet's navigation row and skin buttons, the pose
 * panel's status line and button grid, and the joint selection that the grid's finger and knuckle
 * buttons drive. Each builder positions its widget with Place, sets up a fixed-column
 * GridLayoutGroup and adds buttons through a local lambda. That lambda creates a VrPaint for each
 * button and applies it, and keyed buttons are recorded in shared dictionaries so other methods
 * can reach them later. Grids fill row by row from the upper left, so the order of the add calls
 * decides which cell each button gets.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Sodalite.Api;
using Sodalite.UiWidgets;
using UnityEngine;
using UnityEngine.UI;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        // The navigation row of the skin tablet: previous page, GlovesTan3's own skin, next page, close.
        private void BuildTabletNav(GridLayoutWidget g, Action<ButtonWidget, string, Color, Action> setup)
        {
            Place(g.RectTransform, 0.07f, new Vector2(504.5714f, 44f), new Vector2(0f, -137.42857f));
            g.LayoutGroup.spacing = new Vector2(6f, 6f);
            // Four 121.64285-wide cells with three 6-unit gaps make 486.5714 + 18 = 504.5714, the
            // width passed to Place above, so the four buttons fill exactly one row.
            g.LayoutGroup.cellSize = new Vector2(121.64285f, 44f);
            g.LayoutGroup.startCorner = GridLayoutGroup.Corner.UpperLeft;
            g.LayoutGroup.startAxis = GridLayoutGroup.Axis.Horizontal;
            g.LayoutGroup.childAlignment = TextAnchor.UpperCenter;
            g.LayoutGroup.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            g.LayoutGroup.constraintCount = 4;

            // Every nav button is stored in _tabletNav under its key; the "own" button's paint is
            // also kept in _tabletOwnPaint, apart from the others.
            Action<string, string, Color, Action> add = (key, label, colour, onClick) =>
                g.AddChild<ButtonWidget>(b =>
                {
                    setup(b, label, colour, onClick);
                    var paint = new VrPaint { pointable = b.Pointable, image = b.ButtonImage, text = b.ButtonText, colour = colour };
                    paint.Apply(false);
                    if (key == "own")
                        _tabletOwnPaint = paint;
                    _tabletNav[key] = b.gameObject;
                });

            add("prev", "< Previous", ColSession, () =>
            {
                // The page moves first and the tablet is redrawn afterwards, so RefreshSkinTablet
                // works from the new page number.
                _tabletPage = _tabletPage - 1;
                RefreshSkinTablet();
            });
            add("own", "GlovesTan3's own", ColSession, () => SetTabletSkin(""));
            add("next", "Next >", ColSession, () =>
            {
                _tabletPage = _tabletPage + 1;
                RefreshSkinTablet();
            });
            add("close", "Close", ColSession, () =>
            {
                // Close only deactivates the tablet object, and the null check skips the call when
                // no tablet exists.
                if (_tablet != null)
                    _tablet.SetActive(false);
            });
        }

        // A tablet button's click, with any failure logged instead of breaking the panel.
        private void RunTabletClick(Action onClick)
        {
            // Any exception from the handler is caught and logged with a tablet prefix, so it does
            // not propagate out of the button callback.
            try
            {
                onClick();
            }
            catch (Exception e)
            {
                Logger.LogError("Glove skin tablet: " + e);
            }
        }

        // One button of the skin list, picking the skin in its slot.
        private void AddTabletSkinButton(ButtonWidget b, int slot, Action<ButtonWidget, string, Color, Action> setup)
        {
            // The slot index is captured per button, so a click picks the skin at that button's
            // position; the label starts empty.
            setup(b, "", ColNav, () => PickTabletSkin(slot));
            var paint = new VrPaint { pointable = b.Pointable, image = b.ButtonImage, text = b.ButtonText, colour = ColNav };
            paint.Apply(false);
            // Both lists are appended together, so index i in _tabletSkinButtons and
            // _tabletSkinPaints always refers to the same button.
            _tabletSkinButtons.Add(b.gameObject);
            _tabletSkinPaints.Add(paint);
        }

        // The status line under the header of the pose panel.
        private void BuildVrStatus(TextWidget t)
        {
            Place(t.RectTransform, 0.07f, new Vector2(512.5714f, 62f), new Vector2(0f, 134.42857f));
            t.Text.alignment = TextAnchor.UpperLeft;
            t.Text.fontSize = 15;
            // Best fit shrinks the text anywhere from 15 down to 8 so longer status messages stay
            // inside the 62-high box.
            t.Text.resizeTextForBestFit = true;
            t.Text.resizeTextMinSize = 8;
            t.Text.resizeTextMaxSize = 15;
            t.Text.color = Color.white;
            t.Text.text = "PoseKit";
            _vrStatus = t.Text;
        }

        // The button grid of the pose panel: six columns, nine rows, each group in its own colour.
        private void BuildVrGrid(GridLayoutWidget g, float gridH)
        {
            Place(g.RectTransform, 0.07f, new Vector2(516.5714f, gridH), new Vector2(0f, -33f));
            g.LayoutGroup.spacing = new Vector2(3f, 3f);
            // Nine rows have eight 3-unit gaps, hence gridH minus 24 split nine ways; gridH 420
            // gives 44-high cells. Widths: 6 × 83.59524 + 5 × 3 = 516.5714, the grid width.
            g.LayoutGroup.cellSize = new Vector2(83.59524f, (gridH - 24f) / 9f);
            g.LayoutGroup.startCorner = GridLayoutGroup.Corner.UpperLeft;
            g.LayoutGroup.startAxis = GridLayoutGroup.Axis.Horizontal;
            g.LayoutGroup.childAlignment = TextAnchor.UpperCenter;
            g.LayoutGroup.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            g.LayoutGroup.constraintCount = 6;

            // The lambdas capture this variable, and each group section reassigns it before adding
            // that group's buttons.
            Color group = ColNav;
            Action<string, string, Action> add = (key, label, onClick) =>
            {
                // Copying group at call time means the widget callback uses the colour current
                // when add ran, even if group changes before that callback runs.
                Color colour = group;
                g.AddChild<ButtonWidget>(b =>
                {
                    b.ButtonText.text = label;
                    b.ButtonText.fontSize = 13;
                    b.ButtonText.resizeTextForBestFit = true;
                    b.ButtonText.resizeTextMinSize = 6;
                    b.ButtonText.resizeTextMaxSize = 13;
                    b.AddButtonListener((s, e) => VrClick(onClick));
                    // An existing Outline is reused, so a second one is never stacked onto the
                    // same text.
                    Outline outline = b.ButtonText.gameObject.GetComponent<Outline>();
                    if (outline == null)
                        outline = b.ButtonText.gameObject.AddComponent<Outline>();
                    outline.effectColor = new Color(0f, 0f, 0f, 0.65f);
                    outline.effectDistance = new Vector2(1f, -1f);
                    var paint = new VrPaint { pointable = b.Pointable, image = b.ButtonImage, text = b.ButtonText, colour = colour };
                    paint.Apply(false);
                    // Only keyed buttons are recorded, so their labels and paints can be looked up
                    // by key, such as "target", "slot" or "finger3".
                    if (key != null)
                    {
                        _vrLabels[key] = b.ButtonText;
                        _vrPaints[key] = paint;
                    }
                });
            };

            // Each group below adds exactly six buttons, so with six columns each colour fills one
            // of the nine rows.
            group = ColNav;
            add(null, "< Target", () => VrCycleTarget(-1));
            add("target", "Gun", () => VrCycleTarget(1));
            add(null, "Target >", () => VrCycleTarget(1));
            add(null, "< Slot", () => VrCycleSlot(-1));
            add("slot", "Idle R", () => VrCycleSlot(1));
            add(null, "Slot >", () => VrCycleSlot(1));

            group = ColPose;
            add(null, "Capture hands", VrCapture);
            add(null, "Reset", VrReset);
            add("copyidle", "Copy Idle", () =>
            {
                // On the retain slot, this button toggles whether Move and Turn act on the palmed
                // magazine instead of copying idle, and returns before VrCopyIdle.
                if (OnRetainSlot())
                {
                    _vrAdjustMag = !_vrAdjustMag;
                    _vrMsg = _vrAdjustMag
                        ? "Move and Turn now adjust the palmed magazine (hold two palmed magazines to see it)"
                        : "Move and Turn now adjust the hand";
                    return;
                }
                VrCopyIdle();
            });
            add(null, "Mirror L<>R", VrMirror);
            add(null, "Clear slot", VrClear);
            add(null, "Undo", VrUndoLast);

            group = ColPreset;
            foreach (string name in new[] { "Open", "Relaxed", "Grip", "Fist", "Point", "Trigger" })
            {
                string preset = name;
                add(null, preset, () => VrPreset(preset));
            }

            group = ColFinger;
            for (int k = 0; k <= 5; k++)
            {
                // The per-iteration copy matters: without it, every closure would share k and see
                // its final value, 6.
                int finger = k;
                add("finger" + k, VrRig.RoleNames[k], () =>
                {
                    _vrFinger = finger;
                    // Choosing finger 0 also resets the knuckle to 0, "Whole".
                    if (finger == 0)
                        _vrKnuckle = 0;
                });
            }

            group = ColKnuckle;
            string[] knuckles = { "Whole", "Base", "Mid", "Tip" };
            for (int n = 0; n < 4; n++)
            {
                int knuckle = n;
                add("knuckle" + n, knuckles[n], () => _vrKnuckle = knuckle);
            }
            // The step index wraps with the modulo, so after the last entry of VrSteps it returns
            // to 0.
            add("step", "Step 5", () => _vrStepIndex = (_vrStepIndex + 1) % VrSteps.Length);
            add("couple", "Tip follows: on", () => _vrCoupleTip = !_vrCoupleTip);

            group = ColRotate;
            // The first argument picks curl, spread or twist as 0, 1 or 2; the second gives the
            // direction.
            add(null, "Curl -", () => VrRotate(0, -1));
            add(null, "Curl +", () => VrRotate(0, 1));
            add(null, "Spread -", () => VrRotate(1, -1));
            add(null, "Spread +", () => VrRotate(1, 1));
            add(null, "Twist -", () => VrRotate(2, -1));
            add(null, "Twist +", () => VrRotate(2, 1));

            group = ColMove;
            add(null, "Left", () => VrMove(Vector3.left));
            add(null, "Right", () => VrMove(Vector3.right));
            add(null, "Down", () => VrMove(Vector3.down));
            add(null, "Up", () => VrMove(Vector3.up));
            add(null, "Back", () => VrMove(Vector3.back));
            add(null, "Forward", () => VrMove(Vector3.forward));

            group = ColTurn;
            add(null, "Pitch -", () => VrTurn(Vector3.right, -1));
            add(null, "Pitch +", () => VrTurn(Vector3.right, 1));
            add(null, "Yaw -", () => VrTurn(Vector3.up, -1));
            add(null, "Yaw +", () => VrTurn(Vector3.up, 1));
            add(null, "Roll -", () => VrTurn(Vector3.forward, -1));
            add(null, "Roll +", () => VrTurn(Vector3.forward, 1));

            group = ColSession;
            add(null, "Use held gun", () => VrUseHeldGun(null));
            add("save", "Save", VrSave);
            add(null, "Revert", VrRevert);
            add(null, "Auto copy", VrAutoCopy);
            add("freeze", "Freeze gun: off", () =>
            {
                // The message is chosen from _freezeOn after SetFreeze has run, so it reports the
                // new state before VrRefresh redraws.
                SetFreeze(!_freezeOn);
                _vrMsg = _freezeOn
                    ? "Freeze on: the ghost's gun stays put when you let go"
                    : "Freeze off: the gun has gravity again";
                VrRefresh();
            });
            add(null, "Hide panel", () =>
            {
                if (_vrPanel != null)
                    _vrPanel.SetActive(false);
            });
        }

        // Which joints the selected finger and knuckle pick out of the rig.
        private IEnumerable<int> SelectedJoints(VrRig rig)
        {
            // The iterator is lazy, so _vrFinger and _vrKnuckle are read when the result is
            // enumerated, not when it is called. Finger 0 covers fingers 2 to 5 and skips 1; any
            // other value covers only that finger. Fingers with no joint array are skipped.
            for (int f = 1; f <= 5; f++)
            {
                if (_vrFinger != 0 && _vrFinger != f) continue;
                if (_vrFinger == 0 && f == 1)
                    continue;
                var joints = rig.fingers[f];
                if (joints == null) continue;
                foreach (int j in joints)
                {
                    if (_vrKnuckle == 0) yield return j;
                    else
                    {
                        string kn = rig.knuckle[j];
                        // && binds tighter than ||, so each pair is one knuckle case; finger 3
                        // with knuckle 2 yields only the joints of fingers[3] labelled "mid".
                        bool match = _vrKnuckle == 1 && kn == "base" || _vrKnuckle == 2 && kn == "mid" || _vrKnuckle == 3 && kn == "tip";
                        if (match) yield return j;
                    }
                }
            }
        }

        /// <summary>
        /// The explicit values 0, 1 and 2 keep each member's number fixed even if the members are
        /// reordered.
        /// </summary>
        public enum ArmOrientation
        {
            FollowHand = 0,
            Fixed = 1,
            TowardShoulder = 2,
        }
    }
}

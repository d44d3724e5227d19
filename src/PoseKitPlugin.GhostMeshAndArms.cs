/*
 * Builds and places the translucent "ghost" previews used while editing poses, and re-aims the
 * forearm bones of swapped glove models. BuildGhostMesh skins the cached glove mesh onto a pose's
 * joints into one shared dynamic mesh, and ApplyGhostColour tints it, redoing its work only when
 * the colour key changes or the mesh was rebuilt. UpdateGhostMag clones the visible meshes of a
 * held magazine beside it, rebuilding only when the magazine changes. BuildArmRig collects twist
 * bones once per model, and UpdateArms then turns them each frame by ArmOrientation, with
 * ResetArms/ResetArm restoring them. CalibrateShouldersRoutine writes the shoulder offsets that
 * TowardShoulder reads through ShoulderPoint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using FistVR;
using UnityEngine;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        /// <summary>Whether an object is the magazine a palmed-mag pose is written on: the same magazine id, or the same magazine type.</summary>
        private static bool MatchesMagazine(FVRPhysicalObject o, PoseSet set, string magId = null)
        {
            // Only magazines qualify; a set with no magazine section never matches.
            var mag = o as FVRFireArmMagazine;
            if (mag == null || set.magazine == null) return false;
            string id = mag.ObjectWrapper != null ? mag.ObjectWrapper.ItemID : null;
            // An explicit magazine id decides on its own, case-insensitively; neither the variant
            // rule nor the type lists are consulted.
            if (!string.IsNullOrEmpty(magId)) return string.Equals(id, magId, StringComparison.OrdinalIgnoreCase);
            // An id with its own variant content is kept out of the set's general match, so the
            // base magazine pose does not also claim it.
            if (HasVariantContent(FindVariant(set.magazine, id))) return false;
            // Item ids are tried before magazine types, so an id listed in itemIds matches even if
            // its type is not listed.
            if (!string.IsNullOrEmpty(id) && set.magazine.itemIds != null)
                foreach (string mid in set.magazine.itemIds) if (string.Equals(mid, id, StringComparison.OrdinalIgnoreCase)) return true;
            // The enum's name is compared, so magazineTypes holds names, not numbers.
            string type = mag.MagazineType.ToString();
            if (set.magazine.magazineTypes != null)
                foreach (string t in set.magazine.magazineTypes) if (string.Equals(t, type, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static Transform GhostFrame(FVRPhysicalObject obj, PoseSet set, string target)
        {
            // "gun" and "mag" both take the frame from the held object itself.
            if (target == "gun" || target == "mag") return HpiParent(obj);
            if (target == "pump")
            {
                var pump = FindPump(obj.transform);
                return pump != null ? HpiParent(pump) : null;
            }
            // The five characters of "part:" are cut off, leaving the part path.
            if (target.StartsWith("part:"))
            {
                string path = target.Substring(5);
                PartPoses pp = null;
                // The loop does not stop at a hit, so if two entries share the path the last one
                // is used.
                foreach (var q in set.parts ?? new PartPoses[0]) if (q != null && q.path == path) pp = q;
                // A path with no entry still gets searched for, through a bare PartPoses that
                // carries only the path.
                if (pp == null) pp = new PartPoses { path = path };
                var part = FindPart(obj.transform, pp);
                return part != null ? HpiParent(part) : null;
            }
            // Any other target has no frame, and the caller gets null.
            return null;
        }

        private GloveHand Glove(bool left)
        {
            // Gloves are cached per hand; a failed build is not cached, so it is tried again on
            // the next call, while _ghostWarned keeps the warning to once per hand.
            if (_ghostGlove.TryGetValue(left, out var g)) return g;
            var sys = FindSystem(left);
            if (sys == null) return null;
            g = GloveExport.Build(sys, left, 4, out string why);
            if (g == null) { if (_ghostWarned.Add("glove" + left)) Logger.LogWarning("Ghost hands: no glove model (" + why + ")"); return null; }
            _ghostGlove[left] = g;
            return g;
        }

        /// <summary>Pose the glove the way the pose poses it (vertices weighted on the pose's bones), in the pose's coordinates.</summary>
        private bool BuildGhostMesh(bool left, PoseData pd)
        {
            // The joint counts of pose, glove and rig must all agree, since joint i of the pose
            // drives bone i of the glove.
            var g = Glove(left);
            var rig = Rig(left);
            if (g == null || rig == null) return false;
            if (g.jointCount != pd.joints.Length || rig.n != pd.joints.Length)
            {
                if (_ghostWarned.Add("count")) Logger.LogWarning("Ghost hands: pose has " + pd.joints.Length + " joints, the glove has " + g.jointCount);
                return false;
            }
            int count = g.v.Length / 3;
            // Unity meshes index with 16 bits by default, so more than 65000 vertices are refused
            // rather than wrapped.
            if (count == 0 || count > 65000) return false;
            // Blended skinning in the pose's own coordinates.
            var R = new Matrix4x4[pd.joints.Length];
            // R[i] carries a vertex from the glove's baked joint i to the pose's joint i: the
            // inverse of the bake transform, then the pose transform.
            for (int i = 0; i < R.Length; i++)
            {
                var b = g.bakeJoints[i];
                R[i] = Matrix4x4.TRS(pd.joints[i].Pos, pd.joints[i].Rot, Vector3.one)
                       * Matrix4x4.TRS(b.Pos, b.Rot, Vector3.one).inverse;
            }
            var local = rig.ToLocal(pd);
            var root = Matrix4x4.TRS(local.rootP, local.rootQ, Vector3.one);
            var verts = new Vector3[count];
            // Each vertex reads three floats from g.v and up to four index/weight pairs from g.bi
            // and g.bw, four per vertex.
            for (int vi = 0; vi < count; vi++)
            {
                var bp = new Vector3(g.v[vi * 3], g.v[vi * 3 + 1], g.v[vi * 3 + 2]);
                var acc = Vector3.zero; float aw = 0f;
                for (int k = 0; k < 4; k++)
                {
                    float w = g.bw[vi * 4 + k];
                    if (w <= 0f) continue;
                    int j = g.bi[vi * 4 + k];
                    var m = (j >= 0 && j < R.Length) ? R[j] : root;   // unknown bones follow the root.
                    // The weighted sum is divided by the total weight below, so weights that don't
                    // add to 1 still give an average: 0.3 on joint 2 and 0.3 on joint 3 act as 0.5
                    // each.
                    acc += w * m.MultiplyPoint3x4(bp); aw += w;
                }
                // A vertex with no positive weight is moved by the root transform alone.
                verts[vi] = aw > 1e-6f ? acc / aw : root.MultiplyPoint3x4(bp);
            }
            // The ghost object, mesh and material are made once and then reused for every pose.
            if (_ghostObj == null)
            {
                _ghostObj = new GameObject("GT3PoseKit_GhostHand");
                _ghostMesh = new Mesh { name = "GT3PoseKit ghost" };
                _ghostMesh.MarkDynamic();
                _ghostObj.AddComponent<MeshFilter>().sharedMesh = _ghostMesh;
                var r = _ghostObj.AddComponent<MeshRenderer>();
                _ghostMat = new Material(GhostShader());
                r.sharedMaterial = _ghostMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            // Clear drops the old vertex data first, so a glove with a different vertex count
            // cannot leave stale arrays behind.
            _ghostMesh.Clear();
            _ghostMesh.vertices = verts;
            // UVs are copied only when there are exactly two floats per vertex; otherwise the mesh
            // has none.
            if (g.uv != null && g.uv.Length == count * 2)
            {
                var uv = new Vector2[count];
                for (int vi = 0; vi < count; vi++) uv[vi] = new Vector2(g.uv[vi * 2], g.uv[vi * 2 + 1]);
                _ghostMesh.uv = uv;
            }
            _ghostMesh.triangles = g.t;
            _ghostMesh.RecalculateNormals();
            _ghostMesh.RecalculateBounds();
            // Clear also removed the vertex colours, so the key is reset to make ApplyGhostColour
            // write them again.
            _ghostColourKey = null;
            return true;
        }

        // A transparent shader the game has: the sprite and UI shaders first, then the legacy transparent ones, else Standard.

        private static Shader GhostShader()
        {
            // Shader.Find returns null for shaders not present in the game, so the first one found
            // is used.
            foreach (var n in new[] { "Sprites/Default", "UI/Default", "Legacy Shaders/Transparent/Diffuse", "Transparent/Diffuse", "Particles/Alpha Blended", "Unlit/Transparent" })
            { var s = Shader.Find(n); if (s != null) return s; }
            return Shader.Find("Standard");
        }

        private void ApplyGhostColour(bool left)
        {
            if (_ghostMat == null) return;
            // A missing or malformed hex setting falls back to a fixed teal for the left hand and
            // orange for the right.
            if (!TryParseHexColour(left ? _ghostColourL.Value : _ghostColourR.Value, out var c))
                c = left ? new Color(0.24f, 0.76f, 0.81f) : new Color(0.94f, 0.63f, 0.32f);
            c.a = Mathf.Clamp01(_ghostOpacity.Value);
            // The colour's text is the cache key: an unchanged colour and opacity skip all the
            // material and mesh work.
            string key = c.ToString();
            if (key == _ghostColourKey) return;
            _ghostColourKey = key;

            // 3000 is Unity's Transparent queue, so the ghost draws after opaque geometry.
            _ghostMat.renderQueue = 3000;
            if (_ghostMat.HasProperty("_Color")) _ghostMat.SetColor("_Color", c);
            // Shaders that expose _TintColor get half of each channel and half the alpha.
            if (_ghostMat.HasProperty("_TintColor")) _ghostMat.SetColor("_TintColor", new Color(c.r * .5f, c.g * .5f, c.b * .5f, c.a * .5f));
            // For a shader with neither property, the colour goes in through a 1×1 texture, made
            // once and rewritten on each change.
            if (!_ghostMat.HasProperty("_Color") && !_ghostMat.HasProperty("_TintColor"))
            {
                if (_ghostTex == null) _ghostTex = new Texture2D(1, 1, TextureFormat.ARGB32, false);
                _ghostTex.SetPixel(0, 0, c); _ghostTex.Apply();
                _ghostMat.mainTexture = _ghostTex;
            }
            // white vertex colours, so only the material's colour tints the ghost.
            if (_ghostMesh != null && _ghostMesh.vertexCount > 0)
            {
                // One white, fully opaque colour per vertex, rebuilt from the mesh's current
                // vertex count.
                var wc = new Color32[_ghostMesh.vertexCount];
                for (int i = 0; i < wc.Length; i++) wc[i] = new Color32(255, 255, 255, 255);
                _ghostMesh.colors32 = wc;
            }
        }

        private static bool TryParseHexColour(string s, out Color c)
        {
            c = Color.white;
            if (string.IsNullOrEmpty(s)) return false;
            // A leading "#" and surrounding spaces are allowed; exactly six hex digits are
            // required.
            s = s.Trim().TrimStart('#');
            if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, null, out int hex)) return false;
            // The digits split into bytes: "#FF8000" gives 0xFF8000, so red 255/255 = 1, green
            // 128/255 ≈ 0.50, blue 0.
            c = new Color(((hex >> 16) & 0xff) / 255f, ((hex >> 8) & 0xff) / 255f, (hex & 0xff) / 255f, 1f);
            return true;
        }

        /// <summary>Show, or hide, the ghost of the palmed magazine for a Retain slot's mag pose.</summary>
        private void UpdateGhostMag(GhostFocus focus, FVRPhysicalObject on, PoseData handPose)
        {
            var mag = on as FVRFireArmMagazine;
            // The ghost is shown only for a "mag" target on a slot whose name starts with
            // "Retain", and only for a magazine that has no magazine child or parent; anything
            // else hides it.
            if (focus == null || focus.target != "mag" || focus.slot == null || !focus.slot.StartsWith("Retain")
                || mag == null || mag.GetMagChild() != null || mag.GetMagParent() != null)
            { HideGhostMag(); return; }
            // Rebuilt only when the magazine changes; a failed build still records the magazine,
            // so it is not retried each frame.
            if (_ghostMagObj == null || _ghostMagFrom != mag) BuildGhostMag(mag);
            if (_ghostMagObj == null) return;
            // A slot name ending in "L" means the left hand.
            bool left = focus.slot.EndsWith("L");
            string letter = left ? "L" : "R";
            var m = FindPalmedFor(focus.set.magazine, focus.magId, letter);
            // the side of the magazine the hand is on, from the pose's root.
            float side = 1f;
            // Without a given hand pose, the magazine's "Idle" pose for that hand decides the
            // side.
            var rest = handPose ?? FindPose(MagPoses(focus.set.magazine, focus.magId), "Idle" + letter);
            var rig = rest != null ? Rig(left) : null;
            // The sign of the root's x in rig-local coordinates picks the side: negative puts the
            // ghost at -right, otherwise +right.
            if (rig != null && rest.joints.Length == rig.n) side = rig.ToLocal(rest).rootP.x < 0f ? -1f : 1f;
            var mt = mag.transform;
            // beside the magazine, clear of its width, and carried with it.
            float w = mag.GetMagWidth();
            var mr = mt.rotation;
            // The ghost sits the magazine's width plus 2 cm out along its right axis: a width of
            // 0.03 puts it 0.05 m to the side.
            var pp = mt.position + mt.right * (side * (w + 0.02f));
            // The palmed pose's offset and Euler rotation are given in the magazine's frame, so
            // both are turned by its rotation.
            if (m != null) pp += mr * m.Pos;
            var rr = m != null ? mr * Quaternion.Euler(m.Euler) : mr;
            var gt = _ghostMagObj.transform;
            // Parenting keeps the world pose (true), then the position and rotation are set
            // anyway, so the ghost follows the magazine between updates.
            if (gt.parent != mt) gt.SetParent(mt, true);
            gt.position = pp; gt.rotation = rr;
            ApplyGhostMagColour(left);
            if (!_ghostMagObj.activeSelf) _ghostMagObj.SetActive(true);
        }

        private void HideGhostMag()
        {
            if (_ghostMagObj != null && _ghostMagObj.activeSelf) _ghostMagObj.SetActive(false);
        }

        private void BuildGhostMag(FVRFireArmMagazine mag)
        {
            var dead = _ghostMagObj;
            // Destroy takes effect at the end of the frame, so the old ghost is unparented and
            // hidden first to keep it from showing or moving with the magazine until then.
            if (dead != null) { dead.transform.SetParent(null, false); dead.SetActive(false); UnityEngine.Object.Destroy(dead); }
            _ghostMagObj = null;
            _ghostMagFrom = mag;
            if (_ghostMagMat == null)
            {
                // One material is shared by every copied renderer, and a new material clears the
                // colour key so its colour is set.
                _ghostMagMat = new Material(GhostShader()) { renderQueue = 3000 }; // as the hand ghost.
                _ghostMagColourKey = null;
            }
            var ghost = new GameObject("GT3PoseKit_GhostPalmedMag");
            var mt = mag.transform;
            int copied = 0;
            // Only renderers on active objects are gathered (false), and disabled ones are skipped
            // below.
            foreach (var mr in mag.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (mr == null || !mr.enabled) continue;
                // Renderers under the hand ghost are left out, so the hand is never copied into
                // the magazine ghost.
                if (_ghostObj != null && mr.transform.IsChildOf(_ghostObj.transform)) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var c = new GameObject(mr.gameObject.name);
                c.transform.SetParent(ghost.transform, false);
                // Each copy keeps its position and rotation relative to the magazine's transform.
                c.transform.localPosition = mt.InverseTransformPoint(mr.transform.position);
                c.transform.localRotation = Quaternion.Inverse(mt.rotation) * mr.transform.rotation;
                var gs = mr.transform.lossyScale; var ms = mt.lossyScale;
                // Scale is stored relative to the magazine's world scale; NonZero keeps a zero
                // axis from dividing by zero.
                c.transform.localScale = new Vector3(gs.x / NonZero(ms.x), gs.y / NonZero(ms.y), gs.z / NonZero(ms.z));
                c.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var r = c.AddComponent<MeshRenderer>();
                // Every submesh gets the ghost material, with at least one slot even for a mesh
                // reporting no submeshes.
                var mats = new Material[Mathf.Max(1, mf.sharedMesh.subMeshCount)];
                for (int s = 0; s < mats.Length; s++) mats[s] = _ghostMagMat;
                r.sharedMaterials = mats;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                copied++;
            }
            // A magazine with no visible meshes leaves no ghost; _ghostMagObj stays null and the
            // warning is logged once.
            if (copied == 0)
            {
                UnityEngine.Object.Destroy(ghost);
                if (_ghostWarned.Add("ghostmag")) Logger.LogWarning("Ghost palmed magazine: the magazine has no visible meshes to copy");
                return;
            }
            // The root is still unparented here, so this scale is its world scale, which turns the
            // copies' relative scales back into the renderers' world scales.
            ghost.transform.localScale = mt.lossyScale; // the copies' scales are relative to the magazine's.
            _ghostMagObj = ghost;
        }

        /// <summary>
        /// Values within 1e-6 of zero become 1.
        /// </summary>
        private static float NonZero(float f) { return Mathf.Abs(f) < 1e-6f ? 1f : f; }

        private void ApplyGhostMagColour(bool left)
        {
            // The same colour settings and fallbacks as the hand ghost.
            if (!TryParseHexColour(left ? _ghostColourL.Value : _ghostColourR.Value, out var c))
                c = left ? new Color(0.24f, 0.76f, 0.81f) : new Color(0.94f, 0.63f, 0.32f);
            // washed toward white, at the same opacity.
            c = Color.Lerp(c, Color.white, 0.45f);
            // The opacity setting replaces the alpha after the blend.
            c.a = Mathf.Clamp01(_ghostOpacity.Value);
            string key = c.ToString();
            // As with the hand ghost, an unchanged colour skips the material calls.
            if (key == _ghostMagColourKey) return;
            _ghostMagColourKey = key;
            if (_ghostMagMat.HasProperty("_Color")) _ghostMagMat.SetColor("_Color", c);
            if (_ghostMagMat.HasProperty("_TintColor")) _ghostMagMat.SetColor("_TintColor", new Color(c.r * .5f, c.g * .5f, c.b * .5f, c.a * .5f));
        }

        private void BindModelConfig()
        {
            _armMode = Config.Bind("Glove model", "ArmOrientation", ArmOrientation.FollowHand,
                "For glove models with forearms (a skin's model.glb weighted to the twist_arm bones). FollowHand: the forearm turns with the hand, as GlovesTan3's bones do. Fixed: the forearm keeps one direction from the wrist (back and down, facing the way you face), whatever the hand does. TowardShoulder: the forearm points from the wrist toward where your shoulder is.");
            // ArmRoll is held to 0..1 and scales each twist bone's share of the hand's roll in
            // UpdateArms.
            _armRoll = Config.Bind("Glove model", "ArmRoll", 1f, new ConfigDescription(
                "With Fixed or TowardShoulder: how much the forearm twists with the hand's roll. 1 = like a real forearm (nearly all of it by the wrist, none at the elbow); 0 = the thumb side always stays up.",
                new AcceptableValueRange<float>(0f, 1f)));
            // ArmDrop is held to -30..80 degrees.
            _armDrop = Config.Bind("Glove model", "ArmDrop", 20f, new ConfigDescription(
                "With Fixed: degrees the forearm points down from level, going back from the wrist. Lower raises the arms.",
                new AcceptableValueRange<float>(-30f, 80f)));
            // An empty string, or any text TryParseOffset rejects, makes ShoulderPoint use its
            // default offset.
            _shoulderL = Config.Bind("Glove model", "ShoulderLeft", "",
                "With TowardShoulder: where your left shoulder is, as \"right, up, forward\" metres from your head. Set by the wrist menu button PoseKit: Calibrate shoulders; empty = a typical spot.");
            _shoulderR = Config.Bind("Glove model", "ShoulderRight", "",
                "With TowardShoulder: where your right shoulder is, as \"right, up, forward\" metres from your head. Set by PoseKit: Calibrate shoulders; empty = a typical spot.");
            // Returning to FollowHand puts the moved forearm bones back to their own local pose;
            // the other modes take effect on the next UpdateArms.
            _armMode.SettingChanged += (s, e) => { if (_armMode.Value == ArmOrientation.FollowHand) ResetArms(); };
        }


        // Builds a forearm rig from a hand's bones, or returns null if the model does not carry them.
        private static ArmRig BuildArmRig(Transform[] bones, Matrix4x4[] bind, bool left)
        {
            // Bones are found by key, case-insensitively, so a model needs hand_, twist_arm_1_,
            // index_1_ and pink_1_ for this side or no rig is built.
            string side = left ? "L" : "R";
            Func<string, int> find = key =>
            {
                for (int j = 0; j < bones.Length; j++) if (bones[j] != null && string.Equals(BoneKey(SafeBoneName(bones[j].name)), key, StringComparison.OrdinalIgnoreCase)) return j;
                return -1;
            };
            int wrist = find("hand_" + side), twist = find("twist_arm_1_" + side), idx = find("index_1_" + side), pink = find("pink_1_" + side);
            if (wrist < 0 || twist < 0 || idx < 0 || pink < 0) return null;
            // P reads the translation of the inverse bind matrix, the bone's bind-pose position in
            // model space.
            Func<int, Vector3> P = i => { var w = bind[i].inverse; return new Vector3(w.m03, w.m13, w.m23); };
            // Q turns the inverse bind matrix's z and y columns into the bone's bind-pose
            // rotation.
            Func<int, Quaternion> Q = i => { var m = bind[i].inverse; return Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1)); };
            var forearm = P(twist) - P(wrist);
            var palmReal = P(idx) - P(pink);
            // The index-minus-pinky direction is flattened onto the plane across the forearm, so
            // it stays perpendicular to it.
            var palmPerp = Vector3.ProjectOnPlane(palmReal, forearm);
            // A zero-length forearm, or a palm line parallel to it, gives no usable frame.
            if (forearm.sqrMagnitude < 1e-8f || palmPerp.sqrMagnitude < 1e-8f) return null;
            // handBind looks along the forearm from the wrist, with the flattened palm line as up.
            var handBind = Quaternion.LookRotation(forearm, palmPerp);
            // thumbLocal is that palm line in the wrist bone's own frame, so UpdateArms can follow
            // it as the hand turns.
            var rig = new ArmRig { hand = bones[wrist], left = left, thumbLocal = Quaternion.Inverse(Q(wrist)) * palmPerp.normalized };
            float len = forearm.magnitude;
            // each twist bone's place along the forearm: 0 at the wrist, 1 at the elbow.
            foreach (string tn in new[] { "twist_arm_1_", "twist_arm_2_", "twist_arm_3_" })
            {
                int ti = find(tn + side);
                // Only twist bones parented straight to the wrist are used; others are skipped.
                if (ti < 0 || bones[ti].parent != bones[wrist]) continue;
                // Projecting onto the forearm gives 0 at the wrist and 1 at the first twist bone:
                // a bone halfway along gets 0.5 and, after the clamp, a roll share of 0.5.
                float place = Vector3.Dot(P(ti) - P(wrist), forearm) / (len * len);
                // offset is the bone's rotation relative to handBind, reapplied once the forearm
                // direction changes.
                rig.bones.Add(new ArmBone { t = bones[ti], localPos = bones[ti].localPosition, localRot = bones[ti].localRotation, offset = Quaternion.Inverse(handBind) * Q(ti), roll = 1f - Mathf.Clamp01(place) });
            }
            return rig.bones.Count > 0 ? rig : null;
        }

        private void UpdateArms()
        {
            // Nothing happens in FollowHand mode or when no glove model is swapped in.
            if (_armMode == null || _armMode.Value == ArmOrientation.FollowHand || _modelSwaps.Count == 0) return;
            var body = GM.CurrentPlayerBody;
            var head = body != null ? body.Head : null;
            if (head == null) return;
            // level with the ground, the way you face.
            var f = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            // Looking straight up or down leaves no level forward, so the head's down axis,
            // flattened, is used instead.
            if (f.sqrMagnitude < 1e-6f) f = Vector3.ProjectOnPlane(-head.up, Vector3.up);
            f.Normalize();
            // In Unity's left-handed axes, up × forward points right.
            var right = Vector3.Cross(Vector3.up, f);   // the player's right.
            foreach (var sw in _modelSwaps.Values)
            {
                var arm = sw.arm;
                if (arm == null || arm.hand == null) continue;
                float lr = arm.left ? -1f : 1f;
                var wrist = arm.hand.position;
                // Fixed mode aims back from the wrist and 0.3 toward this arm's own side.
                var shoulder = (-f + 0.3f * lr * right).normalized;
                float a = _armDrop.Value * Mathf.Deg2Rad;
                // Then tilted down by ArmDrop: at 20 degrees the direction is about 0.94 of that
                // level vector and 0.34 downward.
                var dir = shoulder * Mathf.Cos(a) - Vector3.up * Mathf.Sin(a);
                if (_armMode.Value == ArmOrientation.TowardShoulder)
                {
                    // TowardShoulder aims 6 cm below the shoulder point; if the wrist is within 10
                    // cm of it, the Fixed direction stays.
                    var toShoulder = ShoulderPoint(arm.left, head.position, f, right) - 0.06f * Vector3.up - wrist;
                    if (toShoulder.sqrMagnitude > 0.01f) dir = toShoulder.normalized;
                }
                // nz is the zero-roll reference: world up across the forearm, or the facing
                // direction when the forearm is vertical.
                var nz = Vector3.ProjectOnPlane(Vector3.up, dir);
                if (nz.sqrMagnitude < 1e-6f) nz = Vector3.ProjectOnPlane(f, dir);
                nz.Normalize();
                // where the thumb side rolled to with the hand, around the new direction.
                float roll = 0f;
                var cur = Vector3.ProjectOnPlane(arm.hand.rotation * arm.thumbLocal, dir);
                if (cur.sqrMagnitude > 1e-6f)
                    roll = Mathf.Atan2(Vector3.Dot(Vector3.Cross(nz, cur), dir), Vector3.Dot(nz, cur)) * Mathf.Rad2Deg;
                foreach (var ab in arm.bones)
                {
                    if (ab.t == null) continue;
                    if (ab.dist < 0f) ab.dist = Vector3.Distance(ab.t.position, wrist);   // measured once, so the glove keeps its length.
                    // Each bone takes its share of the roll times ArmRoll: with ArmRoll 1, a hand
                    // rolled 60 degrees twists a bone at 0.5 by 30 degrees.
                    var r = Quaternion.LookRotation(dir, Quaternion.AngleAxis(roll * ab.roll * _armRoll.Value, dir) * nz);
                    ab.t.rotation = r * ab.offset;
                    // The bone is placed along the new direction at its measured distance from the
                    // wrist.
                    ab.t.position = wrist + dir * ab.dist;
                    // moved marks the bone for ResetArms or ResetArm to restore.
                    ab.moved = true;
                }
            }
        }

        private Vector3 ShoulderPoint(bool left, Vector3 head, Vector3 face, Vector3 right)
        {
            // The default offset is 0.17 m to this side, 0.22 m down and 0.06 m back from the
            // head.
            if (!TryParseOffset((left ? _shoulderL : _shoulderR).Value, out var v)) v = new Vector3(left ? -0.17f : 0.17f, -0.22f, -0.06f);
            // Offsets are measured in the level facing frame, so they turn with the player's
            // heading, not with head tilt.
            return head + v.x * right + v.y * Vector3.up + v.z * face;
        }

        /// <summary>Parse "right, up, forward" in metres (invariant culture, comma-separated).</summary>
        private static bool TryParseOffset(string s, out Vector3 v)
        {
            v = Vector3.zero;
            // A null or empty string splits into one part and fails, so only three comma-separated
            // numbers are accepted.
            var p = (s ?? "").Split(',');
            if (p.Length != 3) return false;
            // Invariant culture means "." is the decimal point regardless of system locale.
            var ci = CultureInfo.InvariantCulture;
            if (!float.TryParse(p[0].Trim(), NumberStyles.Float, ci, out float x) || !float.TryParse(p[1].Trim(), NumberStyles.Float, ci, out float y) || !float.TryParse(p[2].Trim(), NumberStyles.Float, ci, out float z)) return false;
            v = new Vector3(x, y, z); return true;
        }

        // The wrist menu button's action: hands on shoulders, three seconds of buzz, then the offsets are taken.

        private void CalibrateShoulders()
        {
            // A second press while the countdown runs is ignored.
            if (_calibrating) return;
            StartCoroutine(CalibrateShouldersRoutine());
        }

        private IEnumerator CalibrateShouldersRoutine()
        {
            _calibrating = true;
            Notify("Shoulder calibration: put each hand flat on top of its shoulder. Taking it in 3 seconds.");
            // Three light buzzes, one second apart, before anything is measured.
            for (int i = 3; i > 0; i--) { BuzzHands(false); yield return new WaitForSeconds(1f); }
            // The flag is cleared before the checks, so each failure below allows another try at
            // once.
            _calibrating = false;
            var mv = GM.CurrentMovementManager;
            var body = GM.CurrentPlayerBody;
            var head = body != null ? body.Head : null;
            if (mv == null || mv.Hands == null || mv.Hands.Length < 2 || head == null)
            { Notify("Shoulder calibration: no player found"); yield break; }
            var f = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            if (f.sqrMagnitude < 1e-6f) { Notify("Shoulder calibration: look ahead, not straight up or down, and try again"); yield break; }
            f.Normalize();
            var right = Vector3.Cross(Vector3.up, f);
            var texts = new string[2];
            for (int h = 0; h < 2; h++)
            {
                bool left = h == 0;
                var hand = mv.Hands[h];                     // 0 = left, 1 = right
                if (hand == null) { Notify("Shoulder calibration: a controller is missing"); yield break; }
                // The wrist is taken 4 cm below the palm, or below the hand itself if it has no
                // palm transform.
                var wrist = (hand.PalmTransform != null ? hand.PalmTransform.position : hand.transform.position) - 0.04f * Vector3.up;
                var d = wrist - head.position;
                // rel is the offset in the same right/up/forward frame ShoulderPoint uses.
                var rel = new Vector3(Vector3.Dot(d, right), Vector3.Dot(d, Vector3.up), Vector3.Dot(d, f));
                // Rejected if the hand is over 0.5 m from the head, above it, or more than 2 cm
                // across to the other side.
                if (rel.magnitude > 0.5f || rel.y > 0f || (left ? rel.x > 0.02f : rel.x < -0.02f))
                { Notify("Shoulder calibration: the " + (left ? "left" : "right") + " hand wasn't on its shoulder (" + rel.ToString("F2") + " from your head). Try again."); yield break; }
                // Three decimals in invariant culture, so TryParseOffset reads them back.
                texts[h] = string.Format(CultureInfo.InvariantCulture, "{0:0.000}, {1:0.000}, {2:0.000}", rel.x, rel.y, rel.z);
            }
            // Nothing is saved until both hands pass, so one bad hand leaves both settings
            // unchanged.
            _shoulderL.Value = texts[0];
            _shoulderR.Value = texts[1];
            bool switched = _armMode.Value != ArmOrientation.TowardShoulder;
            // The mode is switched so the new offsets are used; this change does not trigger
            // ResetArms.
            if (switched) _armMode.Value = ArmOrientation.TowardShoulder;
            BuzzHands(true);
            Notify("Shoulders calibrated (left " + texts[0] + ", right " + texts[1] + ")" + (switched ? "; forearms now point toward them (ArmOrientation = TowardShoulder)" : ""));
        }

        private void BuzzHands(bool strong)
        {
            var mv = GM.CurrentMovementManager;
            if (mv == null || mv.Hands == null) return;
            // A strong buzz uses the gunshot pattern, a light one the begin-interaction pattern.
            foreach (var h in mv.Hands)
                if (h != null && h.Buzzer != null)
                    h.Buzz(strong ? h.Buzzer.Buzz_GunShot : h.Buzzer.Buzz_BeginInteraction);
        }

        private void ResetArms()
        {
            foreach (var sw in _modelSwaps.Values)
            {
                var arm = sw.arm;
                if (arm == null) continue;
                foreach (var ab in arm.bones)
                {
                    // Only bones marked moved are restored, to the local pose saved in
                    // BuildArmRig.
                    if (ab.t == null || !ab.moved) continue;
                    ab.t.localPosition = ab.localPos;
                    ab.t.localRotation = ab.localRot;
                    ab.moved = false;
                }
            }
        }

        // Back to the glove's own shape.
        private static void ResetArm(ArmRig arm)
        {
            // Restores one rig's bones the same way ResetArms does for every swapped model.
            if (arm == null) return;
            foreach (var ab in arm.bones)
            {
                if (ab.t == null || !ab.moved) continue;
                ab.t.localPosition = ab.localPos;
                ab.t.localRotation = ab.localRot;
                ab.moved = false;
            }
        }

        // Only ".glb" files are models.
        private static bool IsModelFile(string fileName)
        {
            // The extension match ignores case, and a null name counts as empty.
            return string.Equals(Path.GetExtension(fileName ?? ""), ".glb", StringComparison.OrdinalIgnoreCase);
        }
    }
}

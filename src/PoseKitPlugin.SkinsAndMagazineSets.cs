/*
 * Lets the player swap the GlovesTan3 glove look for a skin loaded from a folder, which can hold a
 * skin.json, a model, an asset bundle or loose image files. It also sets up grab snapping for
 * posed items and picks which pose set a magazine uses. NextSkin and ReloadSkin only set flags.
 * UpdateGloveSkin acts on them on its next call: it puts back the saved original materials and
 * models, unloads the old skin, loads the new one and writes skin materials onto every glove
 * renderer. The original materials are kept in _skinOriginals and the loaded skin in _skin. The
 * magazine helpers collect candidate pose sets by item ID and magazine type, then rank them by the
 * guns in play.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using FistVR;
using HarmonyLib;
using JerryGloves;
using UnityEngine;
using UnityEngine.UI;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Steps through the skin names in a ring. The inserted empty entry stands for no skin, and
        /// names are matched without regard to case.
        /// </summary>
        private void NextSkin()
        {
            List<string> names = SkinNames();
            names.Insert(0, ""); // GlovesTan3's own gloves
            int i = names.FindIndex(delegate (string n) { return string.Equals(n, _skinName.Value, StringComparison.OrdinalIgnoreCase); });
            // Example with names ["", "a", "b"]: if the current value is "b", i is 2 and (2+1)%3
            // gives index 0, the empty entry. If the current value is not in the list, FindIndex
            // gives -1, and (-1+1)%3 also lands on index 0.
            _skinName.Value = names[(i + 1) % names.Count];
            // The switch itself happens on the next UpdateGloveSkin call, which sees this flag.
            _skinDirty = true;
            // A count of one means SkinNames returned nothing and only the inserted empty entry is
            // there.
            if (names.Count == 1)
            {
                Notify("No glove skins found: add a folder to " + SkinsDir
                    + ", or install a mod with a GlovesTanSkins folder and press Search for glove skins");
            }
            else if (_skinName.Value == "")
            {
                Notify("Glove skin: GlovesTan3's own");
            }
        }

        // 'systemsRefreshed' is true when the glove systems have just been refreshed; the
        // skin is applied to the renderers only then, or right after a skin change.
        private void UpdateGloveSkin(bool systemsRefreshed)
        {
            if (_systems == null)
            {
                return;
            }
            // Logs the game's own glove material once, before any skin replaces it.
            if (!_skinReported)
            {
                ReportGloveMaterial();
            }
            if (_skinDirty)
            {
                _skinDirty = false;
                // Models and materials are put back before UnloadSkin runs, because UnloadSkin
                // destroys the built materials and unloads the bundle. If the order were reversed,
                // the renderers would briefly point at destroyed materials.
                RestoreGloveModels();
                RestoreGloveMaterials();
                UnloadSkin();
                if (!string.IsNullOrEmpty(_skinName.Value))
                {
                    // An empty name leaves _skin null after UnloadSkin, so the gloves keep their
                    // original look.
                    _skin = LoadSkin(_skinName.Value.Trim());
                }
                // Forces the apply pass below on this call, even when the systems were not
                // refreshed.
                systemsRefreshed = true;
            }
            // A failed LoadSkin still returns a GloveSkin, with error set. Such a skin is stored
            // in _skin, but nothing from it is applied.
            if (!systemsRefreshed || _skin == null || _skin.error != null)
            {
                return;
            }

            foreach (HandsPoseSystem sys in _systems)
            {
                if (sys == null)
                {
                    continue;
                }
                foreach (SkinnedMeshRenderer r in GloveRenderers(sys))
                {
                    if (r == null)
                    {
                        continue;
                    }
                    Material[] original;
                    // Originals are captured only the first time a renderer is seen. Later passes
                    // reuse them, so SkinFor is always keyed on the game's material rather than on
                    // a skin material already on the renderer, and RestoreGloveMaterials has the
                    // right array to put back.
                    if (!_skinOriginals.TryGetValue(r, out original))
                    {
                        // sharedMaterials, so nothing the game uses gets instance-cloned.
                        original = r.sharedMaterials;
                        _skinOriginals[r] = original;
                    }
                    // While the skin's own model is active, only the first material slot is kept.
                    int keep = ModelActive(r) ? Math.Min(1, original.Length) : original.Length;
                    Material[] skinned = new Material[keep];
                    Material[] current = r.sharedMaterials;
                    // A change in slot count counts as a change, even when every kept slot
                    // matches.
                    bool changed = current.Length != keep;
                    for (int i = 0; i < keep; i++)
                    {
                        Material built = SkinFor(original[i]);
                        if (built != null)
                        {
                            ReportSkinMaterial(built);
                        }
                        // SkinFor returns null for an empty original slot, so that slot keeps its
                        // original value.
                        skinned[i] = built ?? original[i];
                        if (!changed && skinned[i] != current[i])
                        {
                            changed = true;
                        }
                    }
                    // Assigns only when something differs, so repeated refreshes do not reassign
                    // identical arrays.
                    if (changed)
                    {
                        r.sharedMaterials = skinned;
                    }
                }
            }

            // Runs after the materials are set, on every apply pass that gets this far.
            ApplyGloveModels();
        }

        // The glove renderers live under the system's own object and its HandPhys and
        // HandAnim objects.
        private static List<SkinnedMeshRenderer> GloveRenderers(HandsPoseSystem sys)
        {
            List<SkinnedMeshRenderer> list = new List<SkinnedMeshRenderer>();
            // Renderers under inactive objects are included. Contains drops repeats, for when the
            // HandPhys or HandAnim objects sit inside the system's own hierarchy.
            foreach (GameObject go in new[] { sys.gameObject, sys.HandPhys, sys.HandAnim })
            {
                if (go == null)
                {
                    continue;
                }
                foreach (SkinnedMeshRenderer r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (r != null && !list.Contains(r))
                    {
                        list.Add(r);
                    }
                }
            }
            return list;
        }

        // The replacement for a glove material: from the skin's own asset bundle if there
        // is one, otherwise built once from the skin's textures.
        private Material SkinFor(Material original)
        {
            // Null tells UpdateGloveSkin to keep the original material in that slot.
            if (original == null || _skin == null)
            {
                return null;
            }
            if (_skin.bundleMat != null)
            {
                // The bundle's single material goes into every slot, whatever the original was.
                return _skin.bundleMat;
            }
            Material cached;
            // Each distinct original material gets one built material per loaded skin. UnloadSkin
            // destroys all of them.
            if (!_skin.built.TryGetValue(original, out cached))
            {
                cached = BuildSkinMaterial(original);
                _skin.built[original] = cached;
            }
            return cached;
        }

        /// <summary>
        /// Builds a material from the skin's loose textures and the settings in its SkinInfo. It
        /// picks a shader, copies or creates the material, fills the texture slots, colour, floats
        /// and keywords, then logs what was set and what the shader had no slot for.
        /// </summary>
        private Material BuildSkinMaterial(Material original)
        {
            SkinInfo info = _skin.info;

            Shader s = null;
            // A shader named in skin.json is used only if Shader.Find finds it; otherwise the
            // glove's own shader is used.
            if (!string.IsNullOrEmpty(info.shader))
            {
                s = Shader.Find(info.shader);
                if (s == null)
                {
                    Logger.LogWarning("Glove skin '" + _skin.name + "': shader '" + info.shader
                        + "' not found, using the glove's own (" + original.shader.name + ")");
                }
            }
            if (s == null)
            {
                s = original.shader;
            }

            // When the shader is unchanged and fresh is off, the original is copied, so all its
            // other properties carry over. A fresh material or a different shader starts from the
            // shader's defaults.
            Material m = (info.fresh || s != original.shader) ? new Material(s) : new Material(original);
            m.name = "PoseKit skin " + _skin.name;

            List<string> set = new List<string>();
            List<string> missing = new List<string>();
            // The texture slots differ between shaders, so try each known name in turn.
            Action<string, string[], Texture2D> put = delegate (string label, string[] props, Texture2D t)
            {
                // A skin without this texture is neither set nor listed as missing.
                if (t == null)
                {
                    return;
                }
                foreach (string p in props)
                {
                    // The first property name in the list that the shader has gets the texture.
                    // The others are not tried.
                    if (m.HasProperty(p))
                    {
                        m.SetTexture(p, t);
                        set.Add(label + " -> " + p);
                        return;
                    }
                }
                // Listed only when no name in the list matched.
                missing.Add(label);
            };
            put("base colour", BaseProps, _skin.baseColor);
            put("packed map", PackedProps, _skin.packed);
            put("normal map", NormalProps, _skin.normal);
            put("emission", EmissionProps, _skin.emission);

            // On a copied material, a pure white colour is skipped so the original's _Color stays.
            // For example, [1,1,1] is skipped, while [1,1,1,0.5] or a missing colour (written as
            // white) are set. A fresh material always gets the colour.
            if (m.HasProperty("_Color")
                && (info.fresh || info.color == null || info.color.Length < 3
                    || info.color[0] != 1f || info.color[1] != 1f || info.color[2] != 1f
                    || (info.color.Length > 3 && info.color[3] != 1f)))
            {
                m.SetColor("_Color", ToColor(info.color, Color.white));
            }
            if (_skin.normal != null)
            {
                if (m.HasProperty("_BumpScale"))
                {
                    m.SetFloat("_BumpScale", info.normalScale);
                }
                // The keyword is enabled even when the shader has no _BumpScale.
                m.EnableKeyword("_NORMALMAP");
            }
            if (_skin.emission != null)
            {
                if (m.HasProperty("_EmissionColor"))
                {
                    m.SetColor("_EmissionColor", ToColor(info.emissionColor, Color.white));
                }
                m.EnableKeyword("_EMISSION");
            }
            // The metallic map keyword is enabled only when the shader has the _MetallicGlossMap
            // slot.
            if (_skin.packed != null && m.HasProperty("_MetallicGlossMap"))
            {
                m.EnableKeyword("_METALLICGLOSSMAP");
            }
            // Null entries and entries with no name are skipped. Names the shader lacks go to the
            // missing list, like textures do.
            foreach (SkinFloat f in info.floats ?? new SkinFloat[0])
            {
                if (f == null || string.IsNullOrEmpty(f.name))
                {
                    continue;
                }
                if (m.HasProperty(f.name))
                {
                    m.SetFloat(f.name, f.value);
                    set.Add(f.name + " = " + f.value);
                }
                else
                {
                    missing.Add(f.name);
                }
            }
            foreach (string kw in info.keywords ?? new string[0])
            {
                if (!string.IsNullOrEmpty(kw))
                {
                    m.EnableKeyword(kw);
                }
            }

            Logger.LogInfo("Glove skin '" + _skin.name + "' on " + s.name + ": "
                + (set.Count > 0 ? string.Join(", ", set.ToArray()) : "nothing set")
                + (missing.Count > 0 ? "; this shader has no slot for: " + string.Join(", ", missing.ToArray()) : ""));
            return m;
        }

        private static string TexName(Texture t)
        {
            return t != null ? "'" + t.name + "'" : "none";
        }

        /// <summary>
        /// [0.2,0.4,0.6] gives (0.2,0.4,0.6,1), and a fourth value replaces the 1. A null array or
        /// one shorter than 3 gives the fallback.
        /// </summary>
        private static Color ToColor(float[] c, Color fallback)
        {
            return (c != null && c.Length >= 3)
                ? new Color(c[0], c[1], c[2], c.Length >= 4 ? c[3] : 1f)
                : fallback;
        }

        /// <summary>
        /// Always returns a GloveSkin, reporting failures in its error field rather than as null.
        /// The order is: skin.json, then the model, then the first usable bundle, then loose
        /// images, but only when no bundle supplied a material or textures.
        /// </summary>
        private GloveSkin LoadSkin(string name)
        {
            GloveSkin s = new GloveSkin { name = name };
            string dir = SkinDir(name);
            if (!Directory.Exists(dir))
            {
                s.error = "folder not found";
                Notify("Glove skin '" + name + "' not found (press Search for glove skins if it comes from another mod)");
                return s;
            }
            try
            {
                string jsonPath = Path.Combine(dir, "skin.json");
                if (File.Exists(jsonPath))
                {
                    SkinInfo info = JsonUtility.FromJson<SkinInfo>(File.ReadAllText(jsonPath));
                    // If there is no skin.json, or it parses to null, s.info keeps the value
                    // GloveSkin starts with.
                    if (info != null)
                    {
                        s.info = info;
                    }
                }
                s.model = LoadSkinModel(name, dir);

                // An asset bundle: a *.bundle or *.assetbundle file, or one named "skin".
                foreach (string path in Directory.GetFiles(dir))
                {
                    string fn = Path.GetFileName(path).ToLowerInvariant();
                    if (!(fn.EndsWith(".bundle") || fn.EndsWith(".assetbundle") || fn == "skin"))
                    {
                        continue;
                    }
                    // LoadFromFile gives null for a file it can't read, and the loop moves on to
                    // the next candidate file.
                    s.bundle = AssetBundle.LoadFromFile(path);
                    if (s.bundle == null)
                    {
                        Logger.LogWarning("Glove skin '" + name + "': " + fn + " isn't an asset bundle this Unity version can read");
                        continue;
                    }
                    string[] all = s.bundle.GetAllAssetNames();
                    // At most 20 asset names are listed, followed by ", ..." when there are more.
                    Logger.LogInfo("Glove skin '" + name + "': " + fn + " contains " + all.Length + " asset(s): "
                        + string.Join(", ", all, 0, Math.Min(all.Length, 20)) + (all.Length > 20 ? ", ..." : ""));

                    Material[] mats = s.bundle.LoadAllAssets<Material>();
                    // Only the first Material asset is used, even if the bundle holds several.
                    Material bm = mats != null && mats.Length > 0 ? mats[0] : null;
                    if (bm == null)
                    {
                        // A material that came with a prefab only sits on its renderers,
                        // so take one from there.
                        foreach (GameObject go in s.bundle.LoadAllAssets<GameObject>())
                        {
                            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                            {
                                foreach (Material m in r.sharedMaterials)
                                {
                                    if (m != null)
                                    {
                                        bm = m;
                                        break;
                                    }
                                }
                            }
                            if (bm != null)
                            {
                                Logger.LogInfo("Glove skin '" + name + "': no Material asset; using the material on '"
                                    + go.name + "'");
                                break;
                            }
                        }
                    }
                    // A bundle that carries textures but no material ready to use:
                    // basecolor/alloy/normal/emission as Texture2D assets. Build the material
                    // from those, the same as the PNG sets do.
                    if (bm == null)
                    {
                        int took = 0;
                        foreach (Texture2D t in s.bundle.LoadAllAssets<Texture2D>())
                        {
                            // Names are lowercased and stripped of "_", "-" and spaces, so
                            // "Glove_Base-Color" becomes "glovebasecolor". Each texture fills at
                            // most one slot, checked in the order below, and each slot keeps the
                            // first texture that matches it. So "Glove_Emission_Color" goes to
                            // emission, not base colour. A name such as "glove_pm" matches packed
                            // through the "pm" ending.
                            string k = t.name.ToLowerInvariant().Replace("_", "").Replace("-", "").Replace(" ", "");
                            if (s.normal == null && k.Contains("normal"))
                            {
                                s.normal = t;
                                took++;
                            }
                            else if (s.packed == null && (k.Contains("packed") || k.Contains("alloy")
                                         || k.Contains("materialmap") || k.EndsWith("pm")))
                            {
                                s.packed = t;
                                took++;
                            }
                            else if (s.emission == null && (k.Contains("emission") || k.Contains("emissive")))
                            {
                                s.emission = t;
                                took++;
                            }
                            else if (s.baseColor == null && (k.Contains("basecolor") || k.Contains("albedo")
                                         || k.Contains("diffuse") || k.Contains("color")))
                            {
                                s.baseColor = t;
                                took++;
                            }
                        }
                        if (took > 0)
                        {
                            // These textures belong to the bundle, so the bundle stays loaded, and
                            // UnloadSkin leaves them to the bundle's own Unload rather than
                            // destroying them.
                            s.texturesFromBundle = true;
                            Logger.LogInfo("Glove skin '" + name + "': no material in " + fn + "; building one from its textures (base colour "
                                + TexName(s.baseColor) + ", packed " + TexName(s.packed) + ", normal " + TexName(s.normal)
                                + ", emission " + TexName(s.emission) + ")");
                            // The first bundle that yields any recognised texture ends the search,
                            // and later bundle files are not looked at.
                            break;
                        }
                        Logger.LogWarning("Glove skin '" + name + "': " + fn + " has no material, model or recognisable textures in it");
                        // Unloaded, so the next bundle file does not leave this one loaded.
                        s.bundle.Unload(true);
                        s.bundle = null;
                        continue;
                    }
                    // A usable material ends the search; SkinFor will return it for every slot.
                    s.bundleMat = bm;
                    if (s.bundleMat.shader == null || !s.bundleMat.shader.isSupported)
                    {
                        // The bundle's material needs a shader this game can render.
                        Logger.LogWarning("Glove skin '" + name + "': the bundle's shader isn't usable here; include the shader in the bundle");
                    }
                    Logger.LogInfo("Glove skin '" + name + "': using material '" + s.bundleMat.name + "' ("
                        + (s.bundleMat.shader != null ? s.bundleMat.shader.name : "no shader") + ") from " + fn);
                    break;
                }

                // PNG textures, for skins that are plain image files. Skipped once a
                // bundle has given us the material and its textures.
                if (s.bundleMat == null && !s.texturesFromBundle)
                {
                // The same name rules as for bundle textures, but without the "pm" ending.
                foreach (string path in Directory.GetFiles(dir))
                {
                    string ext = Path.GetExtension(path).ToLowerInvariant();
                    if (ext != ".png" && ext != ".jpg" && ext != ".jpeg")
                    {
                        continue;
                    }
                    string k = Path.GetFileNameWithoutExtension(path).ToLowerInvariant()
                        .Replace("_", "").Replace("-", "").Replace(" ", "");
                    // Normal, then packed metallic/rough/occlusion, then base colour and emission.
                    if (s.normal == null && k.Contains("normal"))
                    {
                        // Normal and packed maps are loaded as linear data; base colour and
                        // emission are loaded as sRGB. Only the normal map gets the channel copy.
                        s.normal = LoadTexture(path, true, true);
                    }
                    else if (s.packed == null && (k.Contains("packed") || k.Contains("alloy")
                                 || k.Contains("materialmap")))
                    {
                        s.packed = LoadTexture(path, true, false);
                    }
                    else if (s.emission == null && (k.Contains("emission") || k.Contains("emissive")))
                    {
                        s.emission = LoadTexture(path, false, false);
                    }
                    else if (s.baseColor == null && (k.Contains("basecolor") || k.Contains("albedo")
                                 || k.Contains("diffuse") || k.Contains("color")))
                    {
                        s.baseColor = LoadTexture(path, false, false);
                    }
                }
                // A model with no textures still counts as a skin. The error is set only when
                // nothing at all was found.
                if (s.baseColor == null && s.packed == null && s.normal == null && s.emission == null && s.model == null)
                {
                    s.error = "no textures";
                    Notify("Glove skin '" + name + "' has no textures or bundle (see skins/README.txt)");
                    return s;
                }
                } // PNG loading skipped once a bundle has given us the material.
                // Also reached after a bundle supplied the material or textures. The "from" part
                // appears only when _skinSource has an entry for this name.
                Notify("Glove skin '" + name + "' applied" + (_skinSource.TryGetValue(name, out string src) ? " (from " + src + ")" : ""));
            }
            catch (Exception e)
            {
                // Anything loaded before the exception stays on s. Because UpdateGloveSkin stores
                // s in _skin, the next UnloadSkin still releases it.
                s.error = e.Message;
                Logger.LogError("Glove skin '" + name + "': " + e);
                Notify("Glove skin '" + name + "' could not be loaded: " + e.Message);
            }
            return s;
        }

        /// <summary>
        /// Starts as a 2x2 mipmapped RGBA32 texture that LoadImage resizes to the image. The linear
        /// flag chooses between linear and sRGB sampling.
        /// </summary>
        private static Texture2D LoadTexture(string path, bool linear, bool normal)
        {
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
            {
                name = Path.GetFileName(path)
            };
            if (!t.LoadImage(File.ReadAllBytes(path)))
            {
                Destroy(t);
                // The exception is caught by LoadSkin, which turns it into the skin's error and a
                // notice.
                throw new Exception("could not read " + Path.GetFileName(path));
            }
            if (normal)
            {
                // Copy the red channel into alpha, so shaders that read the normal's X
                // from alpha see it too.
                Color32[] px = t.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    // Example: a pixel with red 200 ends up with alpha 200. Its green and blue are
                    // untouched.
                    px[i].a = px[i].r;
                }
                t.SetPixels32(px);
            }
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            // Apply builds the mipmaps and makes the texture no longer readable. That is why the
            // pixel edits above must come first.
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Renderers destroyed since they were captured read as null and are skipped. Clearing the
        /// map lets the next apply pass capture originals afresh.
        /// </summary>
        private void RestoreGloveMaterials()
        {
            foreach (KeyValuePair<SkinnedMeshRenderer, Material[]> kv in _skinOriginals)
            {
                if (kv.Key != null)
                {
                    kv.Key.sharedMaterials = kv.Value;
                }
            }
            _skinOriginals.Clear();
        }

        /// <summary>
        /// Releases everything the current skin owns: built materials, self-loaded textures, and
        /// the bundle. Unload(true) also destroys the bundle's loaded assets, so it must only run
        /// after RestoreGloveMaterials has taken them off the renderers.
        /// </summary>
        private void UnloadSkin()
        {
            if (_skin == null)
            {
                return;
            }
            foreach (Material m in _skin.built.Values)
            {
                if (m != null)
                {
                    Destroy(m);
                }
            }
            // Bundle textures are left alone here; the Unload below releases them.
            if (!_skin.texturesFromBundle)
            {
                foreach (Texture2D t in new[] { _skin.baseColor, _skin.packed, _skin.normal, _skin.emission })
                {
                    if (t != null)
                    {
                        Destroy(t);
                    }
                }
            }
            if (_skin.bundle != null)
            {
                _skin.bundle.Unload(true);
            }
            _skin = null;
        }

        /// <summary>
        /// Only sets flags; the reload happens on the next UpdateGloveSkin call.
        /// </summary>
        private void ReloadSkin()
        {
            _skinDirty = true;
            _skinsScanned = false;   // and pick up any folder added since the game started
        }
        // Finds the glove material the game uses (the first glove renderer that actually
        // has a material on it) and logs its whole description, once.
        private void ReportGloveMaterial()
        {
            foreach (HandsPoseSystem sys in _systems)
            {
                if (sys == null)
                {
                    continue;
                }
                List<SkinnedMeshRenderer> rs = GloveRenderers(sys);
                if (rs.Count == 0)
                {
                    continue;
                }
                SkinnedMeshRenderer r = rs[0];
                Material[] mats;
                // If a skin is already on, the saved original is described instead, so the report
                // always shows the game's material.
                if (!_skinOriginals.TryGetValue(r, out mats))
                {
                    mats = r.sharedMaterials;
                }
                if (mats == null || mats.Length == 0 || mats[0] == null)
                {
                    continue;
                }
                // Set before writing, so a failed write is logged once and not retried.
                _skinReported = true;
                try
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    sb.AppendLine("GlovesTan3 glove material, as found by PoseKit");
                    sb.AppendLine("Renderer: " + r.name + ", " + mats.Length + " material slot(s)");
                    for (int i = 0; i < mats.Length; i++)
                    {
                        DescribeMaterial(sb, mats[i], i);
                    }
                    // Overwrites any earlier report in the skins folder.
                    File.WriteAllText(Path.Combine(SkinsDir, "glove-material.txt"), sb.ToString());
                    Logger.LogInfo("Glove skins: wrote the glove's material details to skins/glove-material.txt (shader '"
                        + mats[0].shader.name + "')");
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Glove skins: could not write glove-material.txt: " + ex.Message);
                }
                return;
            }
        }

        private static void DescribeMaterial(System.Text.StringBuilder sb, Material m, int i)
        {
            if (m == null)
            {
                sb.AppendLine("[" + i + "] none");
                return;
            }
            sb.AppendLine();
            sb.AppendLine("[" + i + "] material '" + m.name + "', shader '" + (m.shader != null ? m.shader.name : "none")
                + "'" + (m.shader != null && !m.shader.isSupported ? " (NOT SUPPORTED HERE)" : "") + ", render queue " + m.renderQueue);
            sb.AppendLine("  keywords: " + (m.shaderKeywords != null && m.shaderKeywords.Length > 0 ? string.Join(" ", m.shaderKeywords) : "(none)"));
            // Only the names in ReportProps that the shader has are listed.
            foreach (string p in ReportProps)
            {
                if (m.HasProperty(p))
                {
                    sb.AppendLine("  " + p + ": " + DescribeProp(m, p));
                }
            }
        }

        /// <summary>
        /// Picks a description from the property name: float names first, then names ending in
        /// "Color", then a texture. A failing read falls through to the next try, and "present" is
        /// the last resort. For example, "_Color" is read as a colour, and "_MainTex" as a texture
        /// with its size.
        /// </summary>
        private static string DescribeProp(Material m, string p)
        {
            if (p == "_BumpScale" || p.StartsWith("_Metal") || p == "_Specularity" || p == "_Roughness"
                || p == "_Glossiness" || p == "_Occlusion" || p == "_Cutoff")
            {
                try { return "value " + m.GetFloat(p); } catch { }
            }
            if (p.EndsWith("Color"))
            {
                try { return "colour " + m.GetColor(p); } catch { }
            }
            try
            {
                Texture t = m.GetTexture(p);
                return t != null ? "texture '" + t.name + "' " + t.width + "x" + t.height : "texture slot, empty";
            }
            catch
            {
                return "present";
            }
        }

        // Runs once per skin: records the material put on the glove (skins/applied-material.txt)
        // and logs what its packed map slot holds.
        private void ReportSkinMaterial(Material m)
        {
            // The reported flag lives on the GloveSkin, and each LoadSkin makes a new one, so
            // every newly loaded skin is reported once.
            if (m == null || _skin == null || _skin.reported)
            {
                return;
            }
            _skin.reported = true;
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("Material PoseKit put on the gloves for skin '" + _skin.name + "'");
                DescribeMaterial(sb, m, 0);
                File.WriteAllText(Path.Combine(SkinsDir, "applied-material.txt"), sb.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Glove skin: could not write applied-material.txt: " + ex.Message);
            }
            if (!m.HasProperty("_SpecTex"))
            {
                Logger.LogInfo("Glove skin '" + _skin.name + "': the material's shader has no Alloy packed map slot (_SpecTex)");
                return;
            }
            Texture spec = m.GetTexture("_SpecTex");
            string lvl = "";
            // Only the levels the shader has are listed, for example "Metal 1, Roughness 0.5".
            foreach (string p in new[] { "_Metal", "_Specularity", "_Roughness", "_Occlusion" })
            {
                if (m.HasProperty(p))
                {
                    lvl += (lvl == "" ? "" : ", ") + p.TrimStart('_') + " " + m.GetFloat(p);
                }
            }
            Logger.LogInfo("Glove skin '" + _skin.name + "': packed map (_SpecTex) "
                + (spec != null ? "is '" + spec.name + "' " + spec.width + "x" + spec.height : "is EMPTY")
                + (lvl != "" ? "; " + lvl : "") + ". Details in skins/applied-material.txt");
        }

        internal bool SnapPosedGrabs
        {
            // Reads false until BindSnapConfig has run.
            get { return _snapPosed != null && _snapPosed.Value; }
        }

        private void BindSnapConfig()
        {
            // Bound under section "Grab", key "SnapPosedItems", defaulting to on.
            _snapPosed = Config.Bind("Grab", "SnapPosedItems", true,
                "GlovesTan3 lets you grab non-gun objects anywhere, at any angle (free grab). With this on, objects that have a PoseKit pose file (magazines, knives, foregrips "
                + "and other posed items) snap to their grip as usual, so the pose lines up. Off = GlovesTan3's free grab for them too.");
        }

        private void InstallSnapPatch()
        {
            // GrabSnapPatch.Ready decides whether patching is tried at all; if not, only a warning
            // is logged.
            if (!GrabSnapPatch.Ready)
            {
                Logger.LogWarning("Grab snapping for posed items unavailable (this GlovesTan3 version isn't supported)");
                return;
            }
            // The plugin reference is set before PatchAll, so the patch methods can call back into
            // this instance from their first run.
            GrabSnapPatch.Plugin = this;
            new Harmony("gt3posekit.loader.grabsnap").PatchAll(typeof(GrabSnapPatch));
        }

        internal void WarnSnap(string msg)
        {
            Logger.LogWarning("Grab snapping for posed items: " + msg);
        }

        internal bool HasPoseFile(FVRInteractiveObject io)
        {
            FVRPhysicalObject obj = RootObject(io);
            if (obj == null)
            {
                return false;
            }
            FVRFireArmMagazine mag = obj as FVRFireArmMagazine;
            if (mag != null)
            {
                // A magazine counts if it has any candidate set, or if FindSet finds a set for the
                // object itself.
                return MagazineCandidates(mag).Count > 0 || FindSet(obj) != null;
            }
            return FindSet(obj) != null;
        }

        // Every pose set that could pose this magazine: those listed under its item ID,
        // then those listed under its magazine type.
        private List<PoseSet> MagazineCandidates(FVRFireArmMagazine mag)
        {
            // Sets listed under the item ID come first, then those under the magazine type,
            // without repeats. The order matters, because ChooseAmong falls back to the last
            // candidate.
            List<PoseSet> cands = new List<PoseSet>();
            string id = mag.ObjectWrapper != null ? mag.ObjectWrapper.ItemID : null;
            List<PoseSet> byId;
            if (!string.IsNullOrEmpty(id) && _magById.TryGetValue(id, out byId))
            {
                cands.AddRange(byId);
            }
            List<PoseSet> byType;
            // The magazine type enum is looked up by its name as a string.
            if (_magByType.TryGetValue(mag.MagazineType.ToString(), out byType))
            {
                foreach (PoseSet s in byType)
                {
                    if (!cands.Contains(s))
                    {
                        cands.Add(s);
                    }
                }
            }
            // Sets that hold poses for this magazine's own item ID win over the rest.
            if (!string.IsNullOrEmpty(id))
            {
                // Example: from candidates [A, B, C], if only B has a variant with poses for this
                // ID, the result is [B]. If none do, all three are returned.
                List<PoseSet> own = cands.FindAll(delegate (PoseSet s)
                {
                    MagazineVariant v = FindVariant(s.magazine, id);
                    return v != null && HasPoses(v.poses);
                });
                if (own.Count > 0)
                {
                    return own;
                }
            }
            return cands;
        }

        // The candidate that is the wanted set (or has the same key), or null.
        private static PoseSet Pick(List<PoseSet> candidates, PoseSet wanted)
        {
            if (wanted == null)
            {
                return null;
            }
            string key = SetKey(wanted);
            foreach (PoseSet c in candidates)
            {
                // Matches by the same object or by an equal SetKey, so an equal set loaded as a
                // separate object still counts.
                if (c == wanted || SetKey(c) == key)
                {
                    return c;
                }
            }
            return null;
        }

        // The pose set for a gun, or null.
        private PoseSet GunSet(FVRFireArm gun)
        {
            if (gun == null)
            {
                return null;
            }
            // Any exception from FindSet is treated as there being no set.
            try
            {
                return FindSet(gun);
            }
            catch
            {
                return null;
            }
        }

        private PoseSet ChooseMagSet(FVRFireArmMagazine mag)
        {
            List<PoseSet> candidates = MagazineCandidates(mag);
            if (candidates.Count == 0)
            {
                return null;
            }
            // With a single candidate, the hands and guns are not looked at.
            if (candidates.Count == 1)
            {
                return candidates[0];
            }
            FVRViveHand hand = mag.m_hand;
            FVRViveHand other = hand != null ? hand.OtherHand : null;
            // The other hand's held object counts only if its root object is a gun.
            FVRFireArm otherGun = other != null ? RootObject(other.CurrentInteractable) as FVRFireArm : null;
            FVRFireArm lastGun;
            // If there is no entry, lastGun stays null, and Pick then skips that step.
            _magLastGun.TryGetValue(mag.GetInstanceID(), out lastGun);
            // The VR-edited set counts only while the VR panel is active and editing a magazine.
            PoseSet vrEdit = (_vrPanel != null && _vrPanel.activeInHierarchy && _vrTarget == "mag") ? _vrSet : null;
            return ChooseAmong(candidates, GunSet(otherGun), vrEdit, GunSet(lastGun), GunSet(_recentGun));
        }

        // Picks among a magazine's candidate sets: the gun in the other hand first, then the
        // set being edited in VR, the last gun this magazine was in, the most recent gun,
        // and otherwise the last candidate.
        private static PoseSet ChooseAmong(List<PoseSet> candidates, PoseSet otherGun,
            PoseSet vrEditing, PoseSet lastGun, PoseSet recentGun)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return null;
            }
            // Example: with candidates [A, B], no gun in the other hand, no VR edit, and a last
            // gun whose set matches A, the result is A. If nothing matches, the result is B, the
            // last candidate.
            return Pick(candidates, otherGun)
                ?? Pick(candidates, vrEditing)
                ?? Pick(candidates, lastGun)
                ?? Pick(candidates, recentGun)
                ?? candidates[candidates.Count - 1];
        }
    }
}

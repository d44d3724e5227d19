// Glove look: skins, bundles, skin buttons and tablet, glove models (Glb), forearm modes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using GT3PoseKit;
using Sodalite.UiWidgets;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class GloveLookTests
    {
        // One dark red pixel.
        const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGOIYmD4DwACbAFaiukr1AAAAABJRU5ErkJggg==";

        // A skin folder with these files: an image for a .png, else the text after the name.
        static void Skin(string root, string name, params string[] files)
        {
            // A .png entry always gets the same one-pixel image, whatever its name. Any other
            // entry is split at its first space into a file name and its text, so "notes.txt
            // nothing here" writes notes.txt holding "nothing here"; with no space, IndexOf gives
            // -1 and the whole entry becomes the text.
            Directory.CreateDirectory(Path.Combine(root, name));
            foreach (string f in files)
                if (f.EndsWith(".png")) File.WriteAllBytes(Path.Combine(root, name, f), Convert.FromBase64String(Png));
                else File.WriteAllText(Path.Combine(root, name, f.Split(' ')[0]), f.Substring(f.IndexOf(' ') + 1));
        }

        /// <summary>
        /// Skins live in a skins folder under PoseDir.
        /// </summary>
        static string Skins(Host h) { return Path.Combine(h.PoseDir, "skins"); }
        /// <summary>
        /// The log is BepInEx's LogOutput.log in the game folder, read whole each time, so an
        /// assertion sees every message so far.
        /// </summary>
        static string Log(Host h) { return File.ReadAllText(Path.Combine(h.Game, "BepInEx", "LogOutput.log")); }

        static SkinnedMeshRenderer Glove(Host h, bool left)
        {
            // Gloves[0] is the left glove and Gloves[1] the right; the first SkinnedMeshRenderer
            // below each is the one these tests read.
            return h.Scene.Gloves[left ? 0 : 1].GetComponentInChildren<SkinnedMeshRenderer>();
        }

        static Material Mat(Host h, bool left = true) { return Glove(h, left).sharedMaterial; }

        static void Model(Host h, byte[] glb)
        {
            // Makes the Mine skin folder with nothing else in it and writes the model there,
            // replacing any model.glb an earlier call left.
            Skin(Skins(h), "Mine");
            File.WriteAllBytes(Path.Combine(Skins(h), "Mine", "model.glb"), glb);
        }

        // A setting changed while the game runs, as a config manager does.
        static void Set<T>(Host h, string section, string key, T value)
        {
            // In BepInEx, binding a key that is already bound returns its existing entry, so
            // setting Value changes the live setting; two frames then let the plugin act on it.
            h.Scene.Plugin.Config.Bind(section, key, value, "").Value = value;
            h.Run("frames 2");
        }

        // The .glb the bridge's /glovemodel route answers with.
        static byte[] Rig(Host h)
        {
            // The route answers with JSON whose data field holds the file in base64.
            string json = h.Http(System.Net.Http.HttpMethod.Get, "/glovemodel").Content.ReadAsStringAsync().Result;
            return Convert.FromBase64String(JsonUtility.FromJson<SkinFileData>(json).data);
        }

        /// <summary>
        /// An empty name wears no skin, which gives the glove back its own material and mesh.
        /// </summary>
        static void Wear(Host h, string skin) { Set(h, "Glove skin", "Skin", skin); }

        static Color Paint(string label)
        {
            // First throws when no button with this label is on screen.
            return UnityEngine.Object.FindObjectsOfType<ButtonWidget>().First(b => b.ButtonText.text == label).ButtonImage.color;
        }

        [Fact]
        public void TextureSkinGoesOnTheGlovesAndAnEmptyOneKeepsTheirOwn()
        {
            // Skin = Camo in the starting config applies the skin at start, before any Wear.
            using (Host h = new Host("[Glove skin]\nSkin = Camo\n"))
            {
                Skin(Skins(h), "Camo", "camo_basecolor.png", "camo_packed.png", "camo_normal.png", "camo_emission.png");
                Skin(Skins(h), "Empty", "notes.txt nothing here");
                h.Start();
                h.Run("frames 2");
                // The right glove gets the normal map, and the log lists which map went to which
                // material slot.
                Assert.Equal("camo_normal.png", Mat(h, false).GetTexture("_BumpMap").name);
                Assert.Contains("base colour -> _MainTex, packed map -> _SpecTex, normal map -> _BumpMap, emission -> _EmissionMap", Log(h));
                // Two text files are written in the skins folder: one describing the glove's own
                // material and its shader, and one listing what the applied material holds.
                Assert.Contains("shader 'Alloy/Core'", File.ReadAllText(Path.Combine(Skins(h), "glove-material.txt")));
                Assert.Contains("_SpecTex: texture 'camo_packed.png'", File.ReadAllText(Path.Combine(Skins(h), "applied-material.txt")));

                // A skin folder with no images and no bundle leaves the glove on its own material,
                // named GlovesTan3, and the log says why.
                Wear(h, "Empty");
                Assert.Equal("GlovesTan3", Mat(h).name);
                Assert.Contains("Glove skin 'Empty' has no textures or bundle", Log(h));
            }
        }

        [Fact]
        public void SkinJsonActsAsTheReadmeSays()
        {
            using (Host h = new Host().Start())
            {
                // skin.json sets the shader, the tint, the normal strength, the emission colour,
                // named floats and keywords. A float the shader lacks, here _Roughness, is logged
                // rather than set.
                Skin(Skins(h), "Red", "r_basecolor.png", "r_normal.png", "r_emission.png",
                    "skin.json {\"shader\":\"Standard\",\"color\":[1,0.5,0.5,1],\"normalScale\":0.4,\"emissionColor\":[0,1,0,1],"
                    + "\"floats\":[{\"name\":\"_Glossiness\",\"value\":0.9},{\"name\":\"_Roughness\",\"value\":0.2}],\"keywords\":[\"_DETAIL_MULX2\"]}");
                // Keep has only a packed map and no skin.json, while Fresh asks through skin.json
                // for a fresh material.
                Skin(Skins(h), "Keep", "k_packed.png");
                Skin(Skins(h), "Fresh", "f_packed.png", "skin.json {\"fresh\":true}");
                Wear(h, "Red");
                Material m = Mat(h);
                Assert.Equal("Standard", m.shader.name);
                Assert.Equal(new Color(1f, 0.5f, 0.5f, 1f), m.GetColor("_Color"));
                Assert.Equal(0.4f, m.GetFloat("_BumpScale"));
                Assert.Equal(new Color(0f, 1f, 0f, 1f), m.GetColor("_EmissionColor"));
                Assert.Equal(0.9f, m.GetFloat("_Glossiness"));
                Assert.Contains("_DETAIL_MULX2", m.shaderKeywords);
                Assert.Contains("this shader has no slot for: _Roughness", Log(h));

                // A copy of the glove's material keeps the maps the skin lacks; a fresh one starts from the shader.
                Wear(h, "Keep");
                Assert.Equal("GlovesTan3_basecolor", Mat(h).GetTexture("_MainTex").name);
                Wear(h, "Fresh");
                Assert.Null(Mat(h).GetTexture("_MainTex"));
            }
        }

        [Fact]
        public void BundleMaterialIsUsedAsItIsAndTexturesOnlyBuildOne()
        {
            using (Host h = new Host().Start())
            {
                // One texture entry, holding the one-pixel image, is shared by both bundle skins.
                string tex = "\"textures\":[{\"name\":\"Tex_Base_Color\",\"data\":\"" + Png + "\"}]";
                // A bundle holding a material is used as it is, with one material shared by both
                // gloves. A bundle holding only textures, in the file named skin, gets a material
                // built for it, named after the skin, with the texture on _MainTex.
                Skin(Skins(h), "Bund", "camo.bundle {\"standInAssetBundle\":1," + tex
                    + ",\"materials\":[{\"name\":\"CamoMat\",\"shader\":\"Alloy/Core\",\"textures\":{\"_MainTex\":\"Tex_Base_Color\"}}]}");
                Skin(Skins(h), "TexBund", "skin {\"standInAssetBundle\":1," + tex + "}");
                Wear(h, "Bund");
                Assert.Equal("CamoMat", Mat(h).name);
                Assert.Same(Mat(h, true), Mat(h, false));
                Wear(h, "TexBund");
                Assert.Equal("PoseKit skin TexBund", Mat(h).name);
                Assert.Equal("Tex_Base_Color", Mat(h).GetTexture("_MainTex").name);
            }
        }

        [Fact]
        public void WristButtonsCycleSearchAndPickSkins()
        {
            using (Host h = new Host())
            {
                // ToString("00") names the folders Skin01 to Skin13.
                for (int i = 1; i <= 13; i++) Skin(Skins(h), "Skin" + i.ToString("00"), "b_basecolor.png");
                h.Start();
                // Next goes from the glove's own look to the first skin, and from the last skin it
                // wraps back to the glove's own look.
                h.Run("wrist PoseKit: Next glove skin");
                Assert.Equal("PoseKit skin Skin01", Mat(h).name);
                Wear(h, "Skin13");
                h.Run("wrist PoseKit: Next glove skin");
                Assert.Equal("GlovesTan3", Mat(h).name);

                // A skin with the same name in another plugin's GlovesTanSkins folder is found by
                // the search as a 14th skin. It is labelled with that plugin's folder name, as
                // Skin01 (Foo).
                Skin(Path.Combine(h.Game, "BepInEx", "plugins", "Foo", "Stuff", "GlovesTanSkins"), "Skin01", "x_basecolor.png");
                h.Run("wrist PoseKit: Search for glove skins");
                Assert.Contains("Found 14 glove skin(s), 1 from Foo", Log(h));

                h.Run("wrist PoseKit: Glove skins");
                Func<string> title = () => UnityEngine.Object.FindObjectsOfType<TextWidget>().First(t => t.Text.text.StartsWith("Glove skins")).Text.text;
                // Fourteen skins fill two pages, and the title names what is being worn.
                Assert.Equal("Glove skins (14), page 1 of 2. Wearing: GlovesTan3's own", title());
                // Skin13 is on page 2; picking it wears it and paints its button unlike its
                // neighbour's.
                h.Run("click Next >");
                h.Run("click Skin13");
                Assert.Equal("PoseKit skin Skin13", Mat(h).name);
                Assert.EndsWith("page 2 of 2. Wearing: Skin13", title());
                Assert.NotEqual(Paint("Skin12"), Paint("Skin13"));
                // Back on page 1 the Foo copy is picked, and the glove's own button then takes the
                // skin off.
                h.Run("click < Previous");
                h.Run("click Skin01 (Foo)");
                Assert.Equal("PoseKit skin Skin01 (Foo)", Mat(h).name);
                h.Run("click GlovesTan3's own");
                Assert.Equal("GlovesTan3", Mat(h).name);
                h.Run("click Close");
                // Once the tablet is closed its buttons are gone, so clicking one throws.
                Assert.Throws<Exception>(() => h.Run("click Skin02"));
            }
        }

        [Fact]
        public void ModelSwapsTheGloveMeshUnlessItDoesNotFit()
        {
            using (Host h = new Host().Start())
            {
                // Another renderer on the glove, as GlovesTan3's gloves have.
                SkinnedMeshRenderer other = new GameObject("Cuff").AddComponent<SkinnedMeshRenderer>();
                // The renderer is parented to the left HandAnim without keeping its world
                // position.
                other.transform.SetParent(h.Scene.Gloves[0].HandAnim.transform, false);
                // The glove's own rig as exported by /glovemodel, used as the model.
                byte[] rig = Rig(h);
                Model(h, rig);
                Wear(h, "Mine");
                // Wearing it swaps the left glove's mesh for one named after its side and logs its
                // vertex count. The extra renderer stays hidden until the skin is taken off.
                Assert.Equal("PoseKit glove model L", Glove(h, true).sharedMesh.name);
                Assert.Contains("Glove model 'Mine' on the left glove (HandAnim): 76 vertices", Log(h));
                Assert.False(other.enabled);
                Wear(h, "");
                Assert.Equal("GlovesTan3_mesh", Glove(h, true).sharedMesh.name);
                Assert.True(other.enabled);

                // A bone renamed in Blender, and bones moved in edit mode (the rig of a glove a third as tall).
                Model(h, Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(rig).Replace("index_1_L\"", "index_9_L\"")));
                Wear(h, "Mine");
                Assert.Equal("GlovesTan3_mesh", Glove(h, true).sharedMesh.name);
                Assert.Contains("bone L_07_index_9_L isn't on this glove", Log(h));
                Mesh mesh = Glove(h, true).sharedMesh;
                Matrix4x4[] bind = mesh.bindposes;
                // The live mesh's bind poses are scaled 3 along y only long enough to export a rig
                // from them, then put back, so the exported model's bones no longer match the
                // glove's.
                mesh.bindposes = bind.Select(b => b * Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f, 3f, 1f))).ToArray();
                Model(h, Rig(h));
                mesh.bindposes = bind;
                // Switching to no skin and back changes the setting twice, so Mine is loaded again
                // from the new file.
                Wear(h, "");
                Wear(h, "Mine");
                Assert.Equal("GlovesTan3_mesh", Glove(h, true).sharedMesh.name);
                Assert.Contains("Glove model 'Mine' doesn't fit the left glove: 'Glove_L''s bones are", Log(h));
            }
        }

        [Fact]
        public void ForearmModesAndShoulderCalibration()
        {
            using (Host h = new Host("[Glove model]\nArmOrientation = Fixed\n").Start())
            {
                // hand_L is taken as the wrist, and the twist_arm bones below it make up the
                // forearm.
                Transform wrist = h.Scene.Gloves[0].HandAnim.transform.Find("hand_L"), twist = wrist.Find("twist_arm_1_L");
                // The twist bone's rest rotation, which FollowHand must leave it at.
                Quaternion restQ = twist.localRotation;
                Model(h, Rig(h));
                Wear(h, "Mine");
                // Fixed: back from the wrist and ArmDrop's 20 degrees down; the default shoulder spot is above the hands.
                Assert.True(twist.position.y < wrist.position.y - 0.01f);
                // A hand turned about its forward axis: ArmRoll 1 rolls the bone nearest the wrist most, ArmRoll 0 none.
                Transform near = wrist.Find("twist_arm_3_L"), mid = wrist.Find("twist_arm_2_L");
                // Only the last of the six numbers changes between the two moves, from 0 to 60.
                h.Run("move L -0.2 1.2 0.3 0 0 0");
                Quaternion nearQ = near.rotation, midQ = mid.rotation;
                h.Run("move L -0.2 1.2 0.3 0 0 60");
                // The closer |dot| of two rotations is to 1, the less they differ.
                Assert.True(Math.Abs(Quaternion.Dot(nearQ, near.rotation)) < Math.Abs(Quaternion.Dot(midQ, mid.rotation)) - 0.01f);
                Set(h, "Glove model", "ArmRoll", 0f);
                // With ArmRoll 0, both bones return to their unrolled rotations, with |dot| within
                // 1e-4 of 1.
                Assert.True(Math.Abs(Quaternion.Dot(nearQ, near.rotation)) > 0.9999f && Math.Abs(Quaternion.Dot(midQ, mid.rotation)) > 0.9999f);
                // TowardShoulder points the forearm up toward the shoulder spot above the hands,
                // and FollowHand leaves the twist bone exactly at its rest rotation.
                Set(h, "Glove model", "ArmOrientation", PoseKitPlugin.ArmOrientation.TowardShoulder);
                Assert.True(twist.position.y > wrist.position.y + 0.01f);
                Set(h, "Glove model", "ArmOrientation", PoseKitPlugin.ArmOrientation.FollowHand);
                Assert.Equal(restQ, twist.localRotation);

                // The hands are elsewhere, so after the calibration's frames the log reports that
                // the left hand missed its shoulder.
                h.Run("wrist PoseKit: Calibrate shoulders");
                h.Run("frames 280");
                Assert.Contains("the left hand wasn't on its shoulder", Log(h));
                // Hands flat on the shoulders: 4 cm above where the wrist is taken.
                for (int i = 0; i < 2; i++) h.Scene.Hands[i].transform.position = h.Scene.Head.position + new Vector3(i == 0 ? -0.17f : 0.18f, -0.16f, -0.05f);
                h.Run("wrist PoseKit: Calibrate shoulders");
                h.Run("frames 280");
                // The saved spots are relative to the head, with x and z kept and y lowered 4 cm.
                // For the left hand, (-0.17, -0.16, -0.05) is stored as -0.170, -0.200, -0.050.
                // Calibrating also saves ArmOrientation as TowardShoulder, replacing FollowHand.
                string cfg = File.ReadAllText(h.ConfigFile);
                Assert.Contains("ShoulderLeft = -0.170, -0.200, -0.050", cfg);
                Assert.Contains("ShoulderRight = 0.180, -0.200, -0.050", cfg);
                Assert.Contains("ArmOrientation = TowardShoulder", cfg);
            }
        }

        [Fact]
        public void GloveModelRouteAndModelUpload()
        {
            using (Host h = new Host().Start())
            {
                // /glovemodel gives a glb that has a left part.
                HttpResponseMessage r = h.Http(HttpMethod.Get, "/glovemodel");
                Assert.Equal(HttpStatusCode.OK, r.StatusCode);
                Assert.True(Glb.Read(Convert.FromBase64String(JsonUtility.FromJson<SkinFileData>(r.Content.ReadAsStringAsync().Result).data)).Has("L"));
                // The exported rig uploads as Mine's model.
                r = h.Http(HttpMethod.Post, "/skinfile?name=Mine&kind=model", "{\"data\":\"" + Convert.ToBase64String(Rig(h)) + "\"}");
                Assert.Equal(HttpStatusCode.OK, r.StatusCode);
                // Bytes that can't be read as a model give 400 with an explanation.
                r = h.Http(HttpMethod.Post, "/skinfile?name=Mine&kind=model", "{\"data\":\"aGVsbG8gd29ybGQ=\"}");
                Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
                Assert.Contains("That model can't be used", r.Content.ReadAsStringAsync().Result);
                // A refused upload keeps the model the skin had.
                Assert.True(File.Exists(Path.Combine(Skins(h), "Mine", "model.glb")));
            }
        }

        [Fact]
        public void RigReadsBackAndATruncatedFileIsRefused()
        {
            using (Host h = new Host().Start())
            {
                byte[] glb = Rig(h);
                // Reading the exported rig back gives the L and R parts in that order, each with
                // the glove's vertex count.
                Glb.Model m = Glb.Read(glb);
                Assert.Equal(new[] { "L", "R" }, m.parts.Select(p => p.side));
                for (int s = 0; s < 2; s++)
                {
                    SkinnedMeshRenderer g = Glove(h, s == 0);
                    Assert.Equal(g.sharedMesh.vertexCount, m.parts[s].VertexCount);
                    for (int b = 0; b < g.bones.Length; b++)
                    {
                        // Each joint keeps its bone's name and order. Its position equals the
                        // translation column of the inverse bind pose, the bone's rest position in
                        // mesh space, to 5 places.
                        Assert.Equal(g.bones[b].name, m.parts[s].jointName[b]);
                        Matrix4x4 at = g.sharedMesh.bindposes[b].inverse;
                        for (int k = 0; k < 3; k++) Assert.Equal(new[] { at.m03, at.m13, at.m23 }[k], m.parts[s].jointPos[b][k], 5);
                    }
                }
                // Dropping the last 16 bytes makes Read throw InvalidDataException with a message
                // saying the file is cut short.
                Assert.Contains("cut short", Assert.Throws<InvalidDataException>(() => Glb.Read(glb.Take(glb.Length - 16).ToArray())).Message);
            }
        }

        [Fact]
        public void FitSimilarityRecoversAFitAndMeasuresAMisfit()
        {
            double[] rot = { 0, -1, 0, 1, 0, 0, 0, 0, 1 };
            // The five points don't all lie in one plane, so the fitted rotation is fully
            // determined.
            List<double[]> src = new List<double[]> { new[] { 0.0, 0, 0 }, new[] { 1.0, 0, 0 }, new[] { 0, 2.0, 0 }, new[] { 0, 0, 3.0 }, new[] { 1.0, 1, 1 } };
            // Each dst point is 2.5 times the rotated src point plus (1, -2, 3). The turn leaves z
            // alone, so (0, 0, 3) maps to (1, -2, 10.5).
            List<double[]> dst = src.Select(p => Glb.Apply(rot, p).Select((x, k) => 2.5 * x + new[] { 1.0, -2, 3 }[k]).ToArray()).ToList();
            double s, residual;
            double[] r, t;
            // dst = 2.5 R src + (1, -2, 3), R a quarter turn round z; then one point pulled off.
            Glb.FitSimilarity(src, dst, out s, out r, out t, out residual);
            Assert.Equal(2.5, s, 9);
            for (int i = 0; i < 9; i++) Assert.Equal(rot[i], r[i], 9);
            // Rounding to 9 places lets exact array equality work on the fitted translation.
            Assert.Equal(new[] { 1.0, -2, 3 }, t.Select(x => Math.Round(x, 9)));
            Assert.True(residual < 1e-9);
            // Moving the last point to (5, 5, 5) leaves no similarity that fits all five points,
            // so the best fit's residual is above 0.5.
            dst[4] = new[] { 5.0, 5, 5 };
            Glb.FitSimilarity(src, dst, out s, out r, out t, out residual);
            Assert.True(residual > 0.5);
        }
    }
}

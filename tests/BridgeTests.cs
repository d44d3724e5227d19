// The editor bridge: the page Open editor hands the browser, and every route, through real HTTP on a free port.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GT3PoseKit;
using JerryGloves;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// A second pose set for the Glock 18 under item ID G18. It is made from StartTests.G17Set
        /// by renaming both the display name and the ID, with the JOINTS placeholder filled by
        /// StartTests.Joints(0f).
        /// </summary>
        static readonly string G18Set = StartTests.G17Set.Replace("Glock 17", "Glock 18").Replace("G17", "G18").Replace("JOINTS", StartTests.Joints(0f));

        /// <summary>
        /// Sends one request through Host.Http and blocks for the body. If the status isn't the
        /// wanted one, it fails with the path, the status and the server's text, so a refused route
        /// shows its own error; otherwise it returns the body for further checks.
        /// </summary>
        static string Call(Host h, HttpMethod m, string path, HttpStatusCode want, string body = null)
        {
            HttpResponseMessage r = h.Http(m, path, body);
            string text = r.Content.ReadAsStringAsync().Result;
            Assert.True(want == r.StatusCode, path + ": " + r.StatusCode + " " + text);
            return text;
        }

        /// <summary>
        /// Only a 200 reply gets parsed; any other status fails in Call before JsonUtility sees the
        /// text.
        /// </summary>
        static T Get<T>(Host h, string path) { return JsonUtility.FromJson<T>(Call(h, HttpMethod.Get, path, HttpStatusCode.OK)); }

        // A hand-written request, for what HttpClient won't send: a foreign Origin, a body length past the limit.
        static string StatusLine(Host h, string request)
        {
            using (TcpClient c = new TcpClient("127.0.0.1", h.Port))
            {
                NetworkStream s = c.GetStream();
                // The caller's request line and headers come first, each already ended by \r\n.
                // Every request then gets the Host header, X-PoseKit and the empty line that
                // closes the header block, so a test writes only what it wants to vary.
                byte[] b = Encoding.ASCII.GetBytes(request + "Host: 127.0.0.1:" + h.Port + "\r\nX-PoseKit: 1\r\n\r\n");
                s.Write(b, 0, b.Length);
                // 256 bytes are enough for the status line, which is all that is kept.
                byte[] buf = new byte[256];
                Task<int> read = s.ReadAsync(buf, 0, buf.Length);
                // Frames keep running while the reply is awaited: one Frames.Run(1) per 5 ms poll,
                // for at most 2000 polls (about 10 s). After that, read.Result blocks until the
                // read ends.
                for (int i = 0; i < 2000 && !read.Wait(5); i++) Frames.Run(1);
                // Only the text before the first \r is returned, so a reply starting "HTTP/1.1 403
                // Forbidden\r\n" gives "HTTP/1.1 403 Forbidden", which the tests match with
                // EndsWith.
                return Encoding.ASCII.GetString(buf, 0, read.Result).Split('\r')[0];
            }
        }

        [Fact]
        public void OpenEditorKeyOpensThePageWhosePolicyAllowsItsScript()
        {
            using (Host h = new Host().Start())
            {
                // F10 is the Open editor key, and the bridge's root URL must then be among the
                // URLs that Application.OpenedUrls recorded.
                h.Run("key F10");
                string url = "http://127.0.0.1:" + h.Port + "/";
                Assert.Contains(url, Application.OpenedUrls);
                HttpResponseMessage r = h.Http(HttpMethod.Get, "/", null, false);
                Assert.Equal(HttpStatusCode.OK, r.StatusCode);
                string page = r.Content.ReadAsStringAsync().Result;
                // The page must name the X-PoseKit header in quotes, the same header StatusLine
                // adds to its hand-made requests.
                Assert.Contains("\"X-PoseKit\"", page);
                // Singleline lets . cross line breaks, and the lazy match stops at the first
                // </script>, so group 1 is the script exactly as served. Its UTF-8 SHA-256 in
                // base64 is the form a CSP sha256 source takes, so a policy naming that hash lets
                // a browser run the inline script.
                string script = Regex.Match(page, "<script>(.*?)</script>", RegexOptions.Singleline).Groups[1].Value;
                string hash;
                using (SHA256 sha = SHA256.Create()) hash = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(script)));
                Assert.Contains("script-src 'sha256-" + hash + "'", r.Headers.GetValues("Content-Security-Policy").Single());
            }
        }

        [Fact]
        public void StatusAndItemsDescribeTheGame()
        {
            using (Host h = new Host().Start())
            {
                // Marking G18 as mod content before the request is what makes /items report mod
                // true for it, while G17 stays false.
                FistVR.IM.OD["G18"].IsModContent = true;
                BridgeStatus s = Get<BridgeStatus>(h, "/status");
                // The status fields, in order: version, the item count (the four IDs checked
                // below), gloves spawned, and freeze off.
                Assert.Equal(new object[] { "1.0.0", 4, true, false }, new object[] { s.version, s.items, s.gloves, s.freeze });
                ItemInfo[] items = Get<ItemList>(h, "/items").items;
                // The IDs are sorted before comparing, so the check doesn't depend on the order
                // the route lists them in.
                Assert.Equal(new[] { "G17", "G18", "M870", "MagGlock17" }, items.Select(i => i.id).OrderBy(i => i));
                ItemInfo g18 = items.Single(i => i.id == "G18");
                Assert.Equal(new object[] { "Glock 18", "Firearm", true }, new object[] { g18.name, g18.cat, g18.mod });
                Assert.False(items.Single(i => i.id == "G17").mod);
            }
        }

        [Fact]
        public void ModelComesFromTheSpawnedItemElseItsPrefab()
        {
            using (Host h = new Host().Start())
            {
                ModelData gun = Get<ModelData>(h, "/model?id=G17");
                Assert.Equal(new object[] { "G17", "Glock 17", "Firearm", "Pistol9mm" }, new object[] { gun.itemId, gun.name, gun.category, gun.magazineType });
                Assert.Contains("MagGlock17", gun.compatibleMags);
                // With the spawned M870 destroyed, the second request can only be answered from
                // its prefab, and it still names the item.
                UnityEngine.Object.DestroyImmediate(h.Scene.Items.Single(i => i.ObjectWrapper.ItemID == "M870").gameObject);
                Assert.Equal("M870", Get<ModelData>(h, "/model?id=M870").itemId);
            }
        }

        [Fact]
        public void RigAndGloveDumpsOfTheSpawnedGloves()
        {
            using (Host h = new Host().Start())
            {
                RigDump rig = Get<RigDump>(h, "/rig");
                // There is one dump per hand, with sides labelled L and R; the right hand's rig
                // has 15 joints.
                Assert.Equal(new[] { "L", "R" }, new[] { rig.left.side, rig.right.side });
                Assert.Equal(15, rig.right.joints.Length);
                GloveDump glove = Get<GloveDump>(h, "/glove");
                // Each side of the glove dump carries the fields v and t; only that they are
                // filled is checked.
                Assert.NotEmpty(glove.left.v);
                Assert.NotEmpty(glove.right.t);
            }
        }

        [Fact]
        public void CaptureOfTheGunInTheRightHand()
        {
            using (Host h = new Host().Start())
            {
                // The right hand holds the G17 first; the capture then names that item and side.
                // BadRequestsGetTheirErrors shows that an empty hand gives 409 instead.
                h.Run("grab R G17");
                CaptureData cap = Get<CaptureData>(h, "/capture?side=R");
                Assert.Equal(new object[] { "G17", "R", 15 }, new object[] { cap.itemId, cap.side, cap.joints.Length });
            }
        }

        [Fact]
        public void SetsListsThePoseFilesAndSetServesOne()
        {
            // The host isn't started yet, so both pose files exist before the bridge first reads
            // the folder.
            using (Host h = new Host())
            {
                string text = StartTests.G17Set.Replace("JOINTS", StartTests.Joints(0f));
                h.WritePoseFile("g17.json", text);
                // A file whose format is gt3rig is not a pose set, so only g17.json is listed,
                // which Single requires.
                h.WritePoseFile("notes.json", "{\"format\":\"gt3rig\"}");
                h.Start();
                LocalSet set = Get<LocalSetList>(h, "/sets").sets.Single();
                // A listed set is keyed by its display name and carries the file it came from and
                // the item IDs it covers.
                Assert.Equal(new[] { "Glock 17", "g17.json", "G17" }, new[] { set.key, set.file, set.itemIds.Single() });
                Assert.False(string.IsNullOrEmpty(set.modified));
                // /set returns the file's text unchanged.
                Assert.Equal(text, Call(h, HttpMethod.Get, "/set?file=g17.json", HttpStatusCode.OK));
            }
        }

        [Fact]
        public void PostedSetIsSavedAndInjectedOnTheNextGrab()
        {
            using (Host h = new Host().Start())
            {
                // save=1 writes the set under its display name, as Glock 18.json in PoseDir, and
                // the reply names that file.
                Assert.Contains("\"saved\":\"Glock 18.json\"", Call(h, HttpMethod.Post, "/sets?save=1", HttpStatusCode.OK, G18Set));
                Assert.True(File.Exists(Path.Combine(h.PoseDir, "Glock 18.json")));
                h.Run("grab R G18");
                // Two frames after the grab, the held G18 carries a HandPoseItem (found even when
                // inactive) whose IdleR pose has 15 fingers.
                h.Run("frames 2");
                HandPoseItem hpi = h.Scene.Items.First(i => i.ObjectWrapper.ItemID == "G18").GetComponentInChildren<HandPoseItem>(true);
                Assert.Equal(15, hpi.IdleR.Fingers.Length);
            }
        }

        [Fact]
        public void GhostAndFreezeRequestsReachTheGame()
        {
            using (Host h = new Host().Start())
            {
                // A ghost request wraps a whole set together with the slot to show, here IdleR.
                string ghost = "{\"format\":\"gt3ghost\",\"slot\":\"IdleR\",\"set\":" + G18Set + "}";
                Assert.Contains("\"ghost\":true", Call(h, HttpMethod.Post, "/ghost", HttpStatusCode.OK, ghost));
                // Two frames let the ghost be placed before the same request is sent a second
                // time.
                h.Run("frames 2");
                // The ghost stands on the nearest matching gun, which the next reply names.
                Assert.Contains("\"on\":\"Glock 18\"", Call(h, HttpMethod.Post, "/ghost", HttpStatusCode.OK, ghost));
                // Freezing is turned on with a gt3freeze body, and the next /status reports it.
                Assert.Contains("\"freeze\":true", Call(h, HttpMethod.Post, "/freeze", HttpStatusCode.OK, "{\"format\":\"gt3freeze\",\"on\":true}"));
                Assert.True(Get<BridgeStatus>(h, "/status").freeze);
            }
        }

        [Fact]
        public void SkinRoutesAreAnsweredBySkinHandler()
        {
            using (Host h = new Host().Start())
            {
                // A fresh host lists no skins, so applying a named one gives 404 with that name in
                // the message.
                Assert.Empty(Get<SkinList>(h, "/skins").skins);
                Assert.Contains("No skin called 'Camo'", Call(h, HttpMethod.Post, "/skinapply?name=Camo", HttpStatusCode.NotFound, ""));
            }
        }

        [Fact]
        public void LiveImportOffRefusesPostedSets()
        {
            // The setting text goes to Host as config. With live import off, a posted set is
            // refused with 403 naming the setting, and nothing is written even though save=1 was
            // asked for.
            using (Host h = new Host("AllowLiveImport = false\n").Start())
            {
                Assert.Contains("AllowLiveImport", Call(h, HttpMethod.Post, "/sets?save=1", HttpStatusCode.Forbidden, G18Set));
                Assert.False(File.Exists(Path.Combine(h.PoseDir, "Glock 18.json")));
            }
        }

        [Fact]
        public void BadRequestsGetTheirErrors()
        {
            using (Host h = new Host().Start())
            {
                Call(h, HttpMethod.Get, "/model?id=NoSuchGun", HttpStatusCode.NotFound);
                // A file path climbing out of the pose folder toward the loader's config gets 404,
                // the same as a missing set.
                Call(h, HttpMethod.Get, "/set?file=../gt3posekit.loader.cfg", HttpStatusCode.NotFound);
                Call(h, HttpMethod.Get, "/ghost", HttpStatusCode.NotFound);
                // Valid JSON that isn't a set (format gt3rig) and text that isn't JSON both give
                // 400, and PUT gives 405.
                Call(h, HttpMethod.Post, "/sets", HttpStatusCode.BadRequest, "{\"format\":\"gt3rig\",\"version\":1}");
                Call(h, HttpMethod.Post, "/sets", HttpStatusCode.BadRequest, "not json");
                Call(h, HttpMethod.Put, "/sets", HttpStatusCode.MethodNotAllowed, G18Set);
                // The Content-Length declares 40,000,000 bytes and no body follows, so the 413
                // comes from the declared length alone.
                Assert.EndsWith(" 413 Request Entity Too Large", StatusLine(h, "POST /sets HTTP/1.1\r\nContent-Length: 40000000\r\n"));
                // A request carrying a foreign Origin is refused with 403, even for a plain status
                // read.
                Assert.EndsWith(" 403 Forbidden", StatusLine(h, "GET /status HTTP/1.1\r\nOrigin: http://example.com\r\n"));
                // Nothing is in the left hand, so capturing it gives 409 Conflict.
                Call(h, HttpMethod.Get, "/capture?side=L", HttpStatusCode.Conflict);
                // Destroying the HandsPoseSystem components leaves no gloves. Every glove route
                // then answers 409 with the same hint, and /status reports gloves false.
                foreach (HandsPoseSystem glove in h.Scene.Gloves) UnityEngine.Object.DestroyImmediate(glove);
                foreach (string path in new[] { "/rig", "/glove", "/capture?side=R" })
                    Assert.Contains("Spawn the GlovesTan3 gloves first", Call(h, HttpMethod.Get, path, HttpStatusCode.Conflict));
                Assert.False(Get<BridgeStatus>(h, "/status").gloves);
            }
        }
    }
}

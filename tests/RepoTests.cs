/*
 * Exercises the pose update check end to end. Each test fills a temporary folder with pose sets
 * served by a RepoServer, starts a Host pointed at its address, then drives the offer window by
 * pumping frames and clicking its buttons. The player's own my-g17.json is written before Start,
 * so the served G17 set collides with it while M870 arrives as new. Assertions read back the pose
 * folder, repo-state.json and the BepInEx log. Calling H.Start again reruns the check against
 * whatever the served folder holds at that moment.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ContentRepository;
using JerryGloves;
using Sodalite.UiWidgets;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class RepoTests
    {
        /// <summary>
        /// Builds a pose set from the G17Set template by renaming it and swapping the item id. The
        /// joints are always Joints(0f), so two sets differ only in name and id.
        /// </summary>
        static string Set(string name, string id)
        {
            return StartTests.G17Set.Replace("Glock 17", name).Replace("G17", id).Replace("JOINTS", StartTests.Joints(0f));
        }

        /// <summary>
        /// The player's own G17 set. Its name differs from the served one, so equality checks can
        /// tell the two files apart.
        /// </summary>
        static readonly string Mine = Set("My Glock", "G17");

        // The repository stand-in serves a G17 set (overlapping the player's own my-g17.json) and a new M870 set.
        sealed class Run : IDisposable
        {
            /// <summary>
            /// A unique folder per run keeps repeated or parallel tests from sharing served files.
            /// </summary>
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "gt3repo-" + Guid.NewGuid().ToString("N"));
            public readonly RepoServer Repo;
            public readonly Host H;

            public Run(string settings = "")
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(Path.Combine(Folder, "g17.json"), Set("Glock 17", "G17"));
                File.WriteAllText(Path.Combine(Folder, "m870.json"), Set("Remington 870", "M870"));
                Repo = new RepoServer(Folder);
                // The settings text is appended after ApiAddress inside the [Pose updates]
                // section, so callers pass key = value lines for that section.
                H = new Host("[Pose updates]\nApiAddress = " + Repo.Address + "\n" + settings);
                // Written before Start so the very first check already finds a local G17 set.
                H.WritePoseFile("my-g17.json", Mine);
                H.Start();
            }

            /// <summary>
            /// Returns null when the file is absent, which the tests use to assert that a file was
            /// never written or was moved away.
            /// </summary>
            public string Pose(string name) { string f = Path.Combine(H.PoseDir, name); return File.Exists(f) ? File.ReadAllText(f) : null; }
            public string Log { get { return File.ReadAllText(Path.Combine(H.Game, "BepInEx", "LogOutput.log")); } }

            /// <summary>
            /// The Host is disposed before the server it polls, and the served folder is deleted
            /// last, recursively.
            /// </summary>
            public void Dispose()
            {
                H.Dispose();
                Repo.Dispose();
                Directory.Delete(Folder, true);
            }
        }

        // Frames run while the check fetches on its worker thread; the text of the open window, or null if none opens.
        static string Window()
        {
            // Polls up to 1000 times with a 5 ms sleep, so when no window opens, null comes back
            // only after roughly five seconds plus frame time.
            for (int i = 0; i < 1000; i++)
            {
                // Only the first TextWidget found is read.
                TextWidget t = UnityEngine.Object.FindObjectsOfType<TextWidget>().FirstOrDefault();
                if (t != null) return t.Text.text;
                Frames.Run(1);
                Thread.Sleep(5);
            }
            return null;
        }

        [Fact]
        public void SyncNowWritesTheNewPoseFileKeepsMineAndPosesTheGun()
        {
            using (Run r = new Run())
            {
                string text = Window();
                Assert.StartsWith("New poses on GitHub (GardaTec/PoseKit-Content)", text);
                Assert.Contains("1 new: Remington 870", text);
                Assert.Contains("1 would replace poses you made: Glock 17", text);
                // After the sync, m870.json is written and my-g17.json is left untouched. The
                // served g17.json is not written, because it would replace the player's set.
                r.H.Run("click Sync now");
                Assert.Equal(Set("Remington 870", "M870"), r.Pose("m870.json"));
                Assert.Equal(Mine, r.Pose("my-g17.json"));
                Assert.Null(r.Pose("g17.json"));
                Assert.Contains("Kept yours for 1", Window());
                // The state records m870.json as synced and has no entry for the G17 set that was
                // held back.
                string state = r.Pose("repo-state.json");
                Assert.Contains("\"localFile\": \"m870.json\"", state);
                Assert.DoesNotContain("g17.json", state);
                r.H.Run("click Close");
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<TextWidget>());
                // The sync rescans, so the new poses are on the hand without a restart.
                r.H.Run("grab R M870");
                // Two frames are pumped after the grab so the hand pose component is in place
                // before the lookup.
                r.H.Run("frames 2");
                Assert.NotNull(r.H.Scene.Items.First(i => i.ObjectWrapper.ItemID == "M870").GetComponentInChildren<HandPoseItem>(true));
            }
        }

        [Fact]
        public void ReplaceMineBacksMineUpWritesBothAndLaterTellsUpdatesFromMyEdits()
        {
            using (Run r = new Run())
            {
                Window();
                // Replacing moves my-g17.json under backups and writes the served g17.json
                // alongside the new M870 file.
                r.H.Run("click Sync + replace mine");
                Assert.Null(r.Pose("my-g17.json"));
                // Single asserts that exactly one backup exists, at any depth under backups.
                string backup = Directory.GetFiles(Path.Combine(r.H.PoseDir, "backups"), "my-g17.json", SearchOption.AllDirectories).Single();
                Assert.Equal(Mine, File.ReadAllText(backup));
                Assert.Equal(Set("Glock 17", "G17"), r.Pose("g17.json"));
                Assert.NotNull(r.Pose("m870.json"));
                Assert.Contains("\"localFile\": \"g17.json\"", r.Pose("repo-state.json"));
                // A synced file left as it was is simply updated; once the player edits it, it is theirs.
                File.WriteAllText(Path.Combine(r.Folder, "g17.json"), Set("Glock 17 v2", "G17"));
                r.H.Start();
                Assert.Contains("1 updated: Glock 17 v2", Window());
                // Once the local copy differs from what was synced, the next served change is
                // treated as a collision with the player's poses.
                r.H.WritePoseFile("g17.json", Set("Glock 17 edited", "G17"));
                r.H.Start();
                Assert.Contains("1 would replace poses you made: Glock 17 v2", Window());
            }
        }

        [Fact]
        public void AFileTheFolderHoldsAsTheRepositoryHasItIsRecordedAsSyncedNotOffered()
        {
            using (Run r = new Run())
            {
                Window();
                // Removing the served G17 set and copying the served M870 content locally leaves
                // nothing to offer. No window opens, and the log reports being up to date.
                File.Delete(Path.Combine(r.Folder, "g17.json"));
                File.Copy(Path.Combine(r.Folder, "m870.json"), Path.Combine(r.H.PoseDir, "m870.json"));
                r.H.Start();
                Assert.Null(Window());
                Assert.Contains("the poses from GardaTec/PoseKit-Content are up to date", r.Log);
                // A new G18 set brings the offer back, but M870 is not listed because its local
                // content already matches.
                File.WriteAllText(Path.Combine(r.Folder, "g18.json"), Set("Glock 18", "G18"));
                r.H.Start();
                string text = Window();
                Assert.Contains("1 new: Glock 18", text);
                Assert.DoesNotContain("Remington", text);
                r.H.Run("click Sync now");
                // The sync records both the pre-existing match and the new file. That is why a
                // later change to m870 shows as updated rather than as a collision.
                Assert.Contains("\"localFile\": \"m870.json\"", r.Pose("repo-state.json"));
                Assert.Contains("\"localFile\": \"g18.json\"", r.Pose("repo-state.json"));
                File.WriteAllText(Path.Combine(r.Folder, "m870.json"), Set("Remington 870 v2", "M870"));
                r.H.Start();
                Assert.Contains("1 updated: Remington 870 v2", Window());
            }
        }

        [Fact]
        public void NotNowOffersItAgainAndSkipWaitsUntilTheRepositoryChanges()
        {
            using (Run r = new Run())
            {
                Assert.NotNull(Window());
                // Not now closes the window without writing repo-state.json, so the next Start
                // offers the same update again.
                r.H.Run("click Not now");
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<TextWidget>());
                Assert.Null(r.Pose("repo-state.json"));
                r.H.Start();
                Assert.NotNull(Window());
                // Skip this update writes no pose files, yet it suppresses the offer on later
                // starts until the served content changes.
                r.H.Run("click Skip this update");
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<TextWidget>());
                Assert.Null(r.Pose("m870.json"));
                Assert.Equal(Mine, r.Pose("my-g17.json"));
                r.H.Start();
                Assert.Null(Window());
                // Only M870 changed, so the renewed offer lists it and leaves out the skipped
                // Glock.
                File.WriteAllText(Path.Combine(r.Folder, "m870.json"), Set("Remington 870 v2", "M870"));
                r.H.Start();
                string text = Window();
                Assert.Contains("1 new: Remington 870 v2", text);
                Assert.DoesNotContain("Glock", text);
            }
        }

        [Fact]
        public void CheckOffFetchesNothingAnUnreachableServerOnlyWarnsAndTheOldRepositoryIsRenamed()
        {
            // Turns the check off and sets the older repository name.
            using (Run r = new Run("CheckAtStart = false\nRepository = GardaTec/PoseKit-Poses\n"))
            {
                Assert.Null(Window());
                Assert.DoesNotContain("Pose update", r.Log);
                // Even with the check off, Start rewrites the Repository setting in the config
                // file to the current name.
                Assert.Contains("Repository = GardaTec/PoseKit-Content", File.ReadAllText(r.H.ConfigFile));
                File.WriteAllText(r.H.ConfigFile, File.ReadAllText(r.H.ConfigFile).Replace("CheckAtStart = false", "CheckAtStart = true"));
                // Disposing the server makes the address unreachable. With the check now on, Start
                // logs a warning and opens no window.
                r.Repo.Dispose();
                r.H.Start();
                Assert.Null(Window());
                Assert.Contains("[Warning:GlovesTan3 PoseKit] Pose update check failed (GardaTec/PoseKit-Content)", r.Log);
            }
        }
    }
}

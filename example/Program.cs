// The start: loads the plug-in into the scene (see Scene.cs), then runs frames at 90 fps and reads typed commands.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using FistVR;
using Sodalite.Api;
using Sodalite.UiWidgets;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        const string Help = "commands: key F5 | wrist <label> | grab L|R <itemId> [pump] | release L|R | input L|R <field> <value> ... | move L|R x y z [pitch yaw roll]"
            + " | seat L|R | eject L|R | slide L|R | palm L|R | click <button label> | frames N | tnh start|end | loot | h3mp host|leave | quit";

        public static int Main(string[] args)
        {
            string game = Path.Combine(Directory.GetCurrentDirectory(), "game"), repo = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--game") game = Path.GetFullPath(args[i + 1]);
                if (args[i] == "--repo") repo = Path.GetFullPath(args[i + 1]);
            }
            Scene scene = Scene.Start(game, repo);
            Console.WriteLine("Game folder: " + game);
            Console.WriteLine(Help);
            BlockingCollection<string> lines = new BlockingCollection<string>();
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            });
            reader.IsBackground = true;
            reader.Start();
            // Frames run at 90 per second between commands, so the bridge answers while the console waits.
            while (!lines.IsCompleted)
            {
                string cmd;
                if (lines.TryTake(out cmd, 11))
                {
                    if (cmd.Trim() == "quit") break;
                    try { Run(scene, cmd.Trim()); }
                    catch (Exception ex) { Console.WriteLine("! " + ex.Message); }
                }
                else Frames.Run(1);
            }
            Scene.Reset();
            return 0;
        }

        public static void Run(Scene scene, string cmd)
        {
            string[] w = cmd.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            string rest = cmd.Substring(w[0].Length).Trim();
            switch (w[0])
            {
                case "key":
                    Frames.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), rest, true));
                    Frames.Run(1);
                    break;
                case "wrist":
                    WristMenuButton b = WristMenuAPI.Buttons.FirstOrDefault(x => x.Text == rest);
                    if (b == null) throw new Exception("no wrist button '" + rest + "'");
                    b.Press(scene.Hand(false));
                    Frames.Run(1);
                    break;
                case "grab":
                    FVRViveHand hand = scene.Hand(w[1] == "L");
                    bool pump = w.Length > 3 && w[3] == "pump";
                    // A pump is taken on the gun the other hand holds, if it is that item.
                    FVRPhysicalObject item = scene.Items.FirstOrDefault(x => x != null && (!x.IsHeld || pump && x.m_hand == hand.OtherHand) && x.ObjectWrapper.ItemID == w[2]);
                    if (item == null) item = scene.Spawn(w[2]);
                    FVRInteractiveObject grip = item;
                    if (pump) grip = item.GetComponentInChildren<FVRAlternateGrip>(true);
                    grip.BeginInteraction(hand);
                    Frames.Run(1);
                    break;
                case "release":
                    FVRViveHand h = scene.Hand(w[1] == "L");
                    if (h.CurrentInteractable != null) h.CurrentInteractable.EndInteraction(h);
                    Frames.Run(1);
                    break;
                case "input":
                    // The controller's state as the VR runtime reports it: HandInput fields by name, e.g. GripPressed 1.
                    FVRViveHand ih = scene.Hand(w[1] == "L");
                    object input = ih.Input;
                    for (int i = 2; i + 1 < w.Length; i += 2)
                    {
                        FieldInfo f = typeof(HandInput).GetField(w[i], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        if (f == null) throw new Exception("no input '" + w[i] + "'");
                        f.SetValue(input, f.FieldType == typeof(bool) ? (object)(w[i + 1] != "0") : float.Parse(w[i + 1], CultureInfo.InvariantCulture));
                    }
                    ih.Input = (HandInput)input;
                    Frames.Run(1);
                    break;
                case "move":
                    scene.Hand(w[1] == "L").transform.position = new Vector3(float.Parse(w[2], CultureInfo.InvariantCulture),
                        float.Parse(w[3], CultureInfo.InvariantCulture), float.Parse(w[4], CultureInfo.InvariantCulture));
                    // pitch yaw roll, when given, also turn the hand (degrees, as Unity's Euler angles).
                    if (w.Length >= 8)
                        scene.Hand(w[1] == "L").transform.rotation = Quaternion.Euler(float.Parse(w[5], CultureInfo.InvariantCulture),
                            float.Parse(w[6], CultureInfo.InvariantCulture), float.Parse(w[7], CultureInfo.InvariantCulture));
                    Frames.Run(1);
                    break;
                case "seat":
                    // 6FingerReload's part: the magazine in that hand rides the rail of the gun in the other hand for a
                    // frame, then seats.
                    FVRViveHand sh = scene.Hand(w[1] == "L");
                    FVRFireArmMagazine mag = (FVRFireArmMagazine)sh.CurrentInteractable;
                    mag.IsNonPhysForLoad = true;
                    NGA.SixFingerReload.acceptedRailedMag = mag;
                    Frames.Run(1);
                    mag.IsNonPhysForLoad = false;
                    NGA.SixFingerReload.acceptedRailedMag = null;
                    mag.Load((FVRFireArm)sh.OtherHand.CurrentInteractable);
                    Frames.Run(1);
                    break;
                case "eject":
                    // The gun in that hand drops its magazine, as its release button does.
                    ((FVRFireArm)scene.Hand(w[1] == "L").CurrentInteractable).EjectMag();
                    Frames.Run(1);
                    break;
                case "slide":
                    // The handgun's slide is locked back, then the player presses the slide release.
                    Handgun hg = (Handgun)scene.Hand(w[1] == "L").CurrentInteractable;
                    hg.IsSlideLockUp = true;
                    hg.SlideReleasePressed = true;
                    Frames.Run(1);
                    break;
                case "palm":
                    // A second magazine is palmed beside the one in that hand.
                    ((FVRFireArmMagazine)scene.Spawn(Scene.MagazineId)).SetMagParent((FVRFireArmMagazine)scene.Hand(w[1] == "L").CurrentInteractable);
                    Frames.Run(1);
                    break;
                case "click":
                    ButtonWidget bw = UnityEngine.Object.FindObjectsOfType<ButtonWidget>().FirstOrDefault(x => x.ButtonText.text == rest);
                    if (bw == null || !bw.Press()) throw new Exception("no button '" + rest + "' on an open panel");
                    Frames.Run(1);
                    // What the player reads on that panel now: its heading or status line.
                    foreach (TextWidget tw in bw.transform.parent.parent.GetComponentsInChildren<TextWidget>())
                        Console.WriteLine("| " + tw.Text.text);
                    break;
                case "frames":
                    Frames.Run(int.Parse(rest));
                    break;
                default:
                    if (!ModCommands.Run(scene, w)) Console.WriteLine(Help);
                    break;
            }
        }
    }
}

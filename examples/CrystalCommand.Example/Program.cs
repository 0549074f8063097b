/*
 * Runs the HUD from a console with no screen. It parses the match mode from the first argument,
 * creates a Hud object holding a HudLayoutHost, then reads commands one line at a time from
 * standard input. Query commands (help, print, show, world, urls, pref) and step use continue, so
 * no frame follows them. Input commands feed EngineHost and then advance one frame. Typed paths go
 * through Resolve, so a short suffix can name an active object. An exception prints its message
 * and the loop goes on; quit or end of input returns 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CrystalCommand.Core;
using CrystalCommand.Networking;
using CrystalCommand.Platform;
using CrystalCommand.UI;
using UnityEngine;

namespace CrystalCommand.Example
{
    /// <summary>
    /// Plays Unity's part for the HUD: creates the start object in the mode given (pvp, coop, blitz, sandbox,
    /// training), runs frames, and takes typed lines from standard input to deliver the player's input and to
    /// print what the screen shows. Every input line is followed by one frame.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed at start, on help, and after an unknown command.
        /// </summary>
        private const string Help =
            "commands: click <path> | type <path> <text> | slide <path> <value> | point <x> <y> | press [button] | release [button] | tap <x> <y> [button]\n" +
            "          drag <x1> <y1> <x2> <y2> | key <Tab|Escape|P|R|V|I|S|X|A|G|H|Up|Down|Left|Right> | step <frames> [seconds per frame]\n" +
            "          friend <invite code> (another player joins the room and readies up)\n" +
            "          print [name] | show <path> | world | urls | pref <key> | help | quit";

        public static int Main(string[] args)
        {
            // Mode names match ignoring case, so "PVP" and "pvp" both give MatchKind.Pvp. A
            // missing or unknown name exits with code 2.
            if (args.Length < 1 || !Enum.TryParse(args[0], true, out MatchKind mode))
            {
                Console.Error.WriteLine("usage: CrystalCommand.Example <pvp|coop|blitz|sandbox|training>");
                return 2;
            }
            // The screen is sized before the HUD exists. Coordinates typed to point, tap and drag
            // are in this 1280x720 space.
            EngineHost.SetScreen(1280, 720);
            var hud = new GameObject("Hud").AddComponent<HudLayoutHost>();
            hud.Mode = mode;
            hud.SavePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "crystalcommand-progress.sav");
            // Two frames run before the first command is read.
            EngineHost.Step(2);
            Console.WriteLine("Crystal Command HUD, mode " + mode + ", screen 1280x720 (origin bottom left).");
            Console.WriteLine(Help);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with # are skipped without an echo and without a
                // frame.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                Console.WriteLine("> " + line);
                // w holds the words, and rest is everything after the command word. For "type
                // Panel/Name hello world", rest is "Panel/Name hello world".
                string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string rest = line.Substring(w[0].Length).Trim();
                try
                {
                    switch (w[0])
                    {
                        case "quit": return 0;
                        case "help": Console.WriteLine(Help); continue;
                        case "print": Print(rest); continue;
                        case "show": Show(rest); continue;
                        case "world": World(hud); continue;
                        case "urls": Console.WriteLine(string.Join("\n", EngineHost.OpenedUrls)); continue;
                        case "pref": Console.WriteLine(rest + " = " + PrefText(rest)); continue;
                        case "step":
                            // step runs its own frames and then continues, so no extra frame is
                            // added. With the default 1/60 s per frame, "step 30" advances half a
                            // second.
                            EngineHost.Step(int.Parse(w[1]), w.Length > 2 ? Num(w[2]) : 1f / 60f);
                            continue;
                        case "click": Console.WriteLine(EngineHost.Click(Resolve(rest)) ? "clicked" : "not clickable"); break;
                        case "type":
                            // Only the first space splits the path from the text, so the text may
                            // contain spaces. With no space, the whole rest is the path and the
                            // text is empty.
                            int cut = rest.IndexOf(' ');
                            EngineHost.Type(Resolve(cut < 0 ? rest : rest.Substring(0, cut)), cut < 0 ? "" : rest.Substring(cut + 1));
                            break;
                        // slide takes its path from w[1], so the path can't contain a space. A
                        // missing word, object or Slider throws into the catch below.
                        case "slide": EngineHost.Find(Resolve(w[1])).GetComponent<UnityEngine.UI.Slider>().value = Num(w[2]); break;
                        case "point": EngineHost.MovePointer(Num(w[1]), Num(w[2])); break;
                        case "press": EngineHost.PressPointer(w.Length > 1 ? int.Parse(w[1]) : 0); break;
                        case "release": EngineHost.ReleasePointer(w.Length > 1 ? int.Parse(w[1]) : 0); break;
                        // tap presses, runs one frame, then releases. The frame after the switch
                        // lets the release take effect.
                        case "tap":
                            EngineHost.MovePointer(Num(w[1]), Num(w[2]));
                            EngineHost.PressPointer(w.Length > 3 ? int.Parse(w[3]) : 0);
                            EngineHost.Step();
                            EngineHost.ReleasePointer(w.Length > 3 ? int.Parse(w[3]) : 0);
                            break;
                        // drag always uses button 0. It runs a frame after the press and another
                        // after the move, so both are seen before the release.
                        case "drag":
                            EngineHost.MovePointer(Num(w[1]), Num(w[2]));
                            EngineHost.PressPointer();
                            EngineHost.Step();
                            EngineHost.MovePointer(Num(w[3]), Num(w[4]));
                            EngineHost.Step();
                            EngineHost.ReleasePointer();
                            break;
                        case "friend": Friend(hud, rest); break;
                        case "key": Console.WriteLine(hud.Hotkey(rest) ? "handled" : "not handled"); break;
                        // Unknown commands continue, so they cost no frame.
                        default: Console.WriteLine("unknown command; " + Help); continue;
                    }
                    // One frame after each input command, so its effect shows before the next line
                    // is read.
                    EngineHost.Step();
                }
                catch (Exception ex)
                {
                    // Any exception, including a bad number or a missing word, ends only this
                    // command, and the frame after it is skipped.
                    Console.WriteLine("error: " + ex.Message);
                }
            }
            return 0;
        }

        /// <summary>Another player, on another machine, signs up, joins the room by its invite code and readies up.</summary>
        private static void Friend(HudLayoutHost hud, string invite)
        {
            var identity = new IdentityAdapter(hud.IdentityServer);
            // Each async call is waited on, so the join and ready steps finish in order before the
            // result is printed. The tick count modulo 10000 varies the user name between runs.
            identity.RegisterAsync("friend" + Environment.TickCount % 10000, "friend-pass-1").Wait();
            var room = new PartyCoordinator(hud.PartyServer, identity);
            room.JoinAsync(invite).Wait();
            room.SetReadyAsync(true, Faction.Syndicate).Wait();
            // A null Room is reported as a failed join, with the coordinator's Error text.
            Console.WriteLine(room.Room != null ? "a friend joined and is ready" : "the friend could not join: " + room.Error);
        }

        /// <summary>
        /// Invariant culture, so "0.5" parses the same under every system locale.
        /// </summary>
        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// A stored key is read three ways, as float, int and string, with the defaults NaN, 0 and
        /// empty.
        /// </summary>
        private static string PrefText(string key) => PlayerPrefs.HasKey(key)
            ? PlayerPrefs.GetFloat(key, float.NaN).ToString(CultureInfo.InvariantCulture) + " / " + PlayerPrefs.GetInt(key, 0) + " / " + PlayerPrefs.GetString(key, "")
            : "(not set)";

        /// <summary>The visible UI tree, or only the subtrees of the objects with this name.</summary>
        private static void Print(string name)
        {
            // Works on the indented text from PrintTree. depth is the indent of the line that
            // opened the current subtree, or -1 when none is open.
            string[] lines = EngineHost.PrintTree().Split('\n');
            int depth = -1;
            foreach (string l in lines)
            {
                int indent = l.Length - l.TrimStart().Length;
                string t = l.TrimStart();
                // A line indented no deeper than the open subtree closes it. This check runs
                // first, so a sibling with the same name opens a fresh subtree. For name "Bar"
                // with lines Root(0), "Bar x"(2), Fill(4), Other(2), only "Bar x" and Fill print.
                if (depth >= 0 && indent <= depth) depth = -1;
                // A line matches when it equals the name or starts with the name plus a space, so
                // "Bar" matches "Bar x" but not "Bar2". An empty name matches every line and
                // prints the whole tree.
                if (depth < 0 && (name.Length == 0 || t == name || t.StartsWith(name + " ", StringComparison.Ordinal))) depth = indent;
                if (depth >= 0 && l.Length > 0) Console.WriteLine(l);
            }
        }

        /// <summary>A path as EngineHost takes it: the path itself, or the full path of the one active object whose path ends with it.</summary>
        private static string Resolve(string path)
        {
            // Keeps active transforms whose full path equals the text or ends with "/" plus it. So
            // "Bar/Fill" matches "Hud/Panel/Bar/Fill" but not "Hud/MyBar/Fill".
            Transform[] found = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Where(t => t.gameObject.activeInHierarchy && (FullPath(t) == path || FullPath(t).EndsWith("/" + path, StringComparison.Ordinal))).ToArray();
            // A name holding '/' can't stand in a path: EngineHost finds such an object by its unique name.
            bool pathable = found.Length == 1 && !Ancestry(found[0]).Any(t => t.name.Contains('/'));
            // With no match or several, the typed text is passed on unchanged.
            return pathable ? FullPath(found[0]) : path;
        }

        private static IEnumerable<Transform> Ancestry(Transform t)
        {
            // Yields the object itself first, then each parent up to the root.
            for (; t != null; t = t.parent) yield return t;
        }

        /// <summary>
        /// Builds the path recursively from the root, joined by "/", for example Hud/Panel/Bar.
        /// </summary>
        private static string FullPath(Transform t) => t.parent == null ? t.name : FullPath(t.parent) + "/" + t.name;

        /// <summary>How one object is drawn: its screen rectangle, anchors, colour and fill.</summary>
        private static void Show(string path)
        {
            GameObject go = EngineHost.Find(Resolve(path));
            string text = go.name;
            if (go.transform is RectTransform rt)
            {
                var c = new Vector3[4];
                // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so c[0]
                // and c[2] are opposite corners.
                rt.GetWorldCorners(c);
                text += string.Format(CultureInfo.InvariantCulture, " screen ({0:0},{1:0})-({2:0},{3:0}) anchorMax {4}", c[0].x, c[0].y, c[2].x, c[2].y, rt.anchorMax);
            }
            UnityEngine.UI.Graphic g = go.GetComponent<UnityEngine.UI.Graphic>();
            if (g != null) text += " color " + g.color;
            // Fill is printed only for Filled images, with at most two decimals.
            if (g is UnityEngine.UI.Image img && img.type == UnityEngine.UI.Image.Type.Filled) text += " fill " + img.fillAmount.ToString("0.##", CultureInfo.InvariantCulture);
            if (g is UnityEngine.UI.RawImage raw && raw.texture is Texture2D tex)
                text += " texture " + tex.width + "x" + tex.height + ", " + tex.GetPixels32().Count(c => c.a > 0) + " pixels drawn";
            Console.WriteLine(text);
        }

        /// <summary>What the battlefield shows: the entities the local team sees, with their screen points.</summary>
        private static void World(HudLayoutHost hud)
        {
            // The camera position is printed only when the camera is a HudTopDownCamera.
            if (hud.RtsCamera is HudTopDownCamera cam) Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "camera looks at ({0:0},{1:0})", cam.X, cam.Z));
            // Entities come from Match.Project(1), sorted by id so the listing order is stable.
            foreach (ViewEntityDto e in hud.Match.Project(1).Entities.OrderBy(e => e.Key.Id))
            {
                bool on = hud.RtsCamera.TryWorldToScreen(e.Position, out Vector2 p);
                // HealthFraction is scaled to a percentage, so 0.42 prints as hp 42%. When
                // TryWorldToScreen fails, the entity prints as off-screen.
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "#{0} {1} owner {2} team {3} hp {4:0}%{5}{6} world ({7:0},{8:0}) screen {9}",
                    e.Key.Id, e.DefinitionId, e.Owner, e.Team, e.HealthFraction * 100, e.IsBuilt ? "" : " (building)", e.IsGarrisoned ? " (aboard)" : "",
                    e.Position.X, e.Position.Z, on ? string.Format(CultureInfo.InvariantCulture, "({0:0},{1:0})", p.x, p.y) : "off-screen"));
            }
        }
    }
}

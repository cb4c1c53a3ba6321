/*
 * Builds one game session inside this process and drives it from typed text commands. The
 * constructor points the config folder into the profile, resets the global clock, creates the
 * ZDOMan and ZRoutedRpc, a game object carrying ZNet, ZNetScene and AudioMan, a camera and the
 * local player, then adds every plug-in to one shared manager object. Run reads one command per
 * line, and Execute dispatches it on its first word; a command that throws is reported and the
 * loop goes on. Frames advances the loop at 20 ms per frame, and Show prints the networked objects
 * and every line-drawn object. Quit unloads the plug-ins, and Dispose also destroys every root
 * object and resets the static state, so another Host can start afresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Torrinor.Example
{
    /// <summary>
    /// One game session on this machine, the listen host: the game's singletons, the local player,
    /// the plug-ins on one manager object as the loader puts them, and the typed commands.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Uid of the host's own player and of the ZDOMan; Leave never destroys the local player,
        /// even when given this uid.
        /// </summary>
        public const long LocalUid = 1L;
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Gates the power commands in Execute, which answer with a message instead of calling
        /// SuperVikingCalls when that plug-in was not loaded.
        /// </summary>
        private readonly bool _withSuperViking;
        private GameObject _manager;
        /// <summary>
        /// Set by the creature, animal and tamed spawns and never cleared, so "shoot ... creature"
        /// uses the most recent one, or null before any was spawned.
        /// </summary>
        private Character _lastCreature;

        public Host(string profile, bool withSuperViking)
        {
            _withSuperViking = withSuperViking;
            // The profile is made absolute, so "run1" becomes "<working
            // folder>/run1/BepInEx/config"; the folder is created before any plug-in is added
            // below.
            Paths.ConfigPath = Path.Combine(Path.GetFullPath(profile), "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // Normal speed: 0.02 s per physics step is 50 steps a second. Dispose restores the
            // same two values, so a speed change from an earlier session cannot carry over.
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            // The object is not kept here; SpawnPlayer reaches it through ZDOMan.instance, so this
            // must run before the local player is spawned.
            new ZDOMan(LocalUid);
            // Execute's rpc command and Show reach this only through ZRoutedRpc.instance.
            new ZRoutedRpc(true);
            GameObject game = Make("_GameMain", Vector3.zero);
            game.AddComponent<ZNet>();
            game.AddComponent<ZNetScene>();
            game.AddComponent<AudioMan>();
            Make("Main Camera", new Vector3(0f, 3f, -8f)).AddComponent<Camera>();
            // The local player exists before any plug-in is added, so it is already set when their
            // Awake runs.
            Player.m_localPlayer = SpawnPlayer(LocalUid, Vector3.zero, "Host");

            // All plug-ins share this one object, and Quit destroys it to unload them together.
            _manager = Make("BepInEx_Manager", Vector3.zero);
            // PluginInfos is static, so entries from an earlier Host are dropped first. The
            // optional plug-in is then added ahead of the other two, so it is already listed or
            // absent when they start.
            Chainloader.PluginInfos.Clear();
            if (withSuperViking) SuperVikingCalls.Load(this);
            Load(typeof(Torrinor.Core.Plugin));
            Load(typeof(Torrinor.Integrations.SuperViking.Plugin));
        }

        /// <summary>As the loader does: the plug-in joins the list, and its Awake runs as it is added.</summary>
        internal void Load(Type pluginType)
        {
            // The cast throws for a type that is not a BaseUnityPlugin, after the component was
            // already added. The indexer replaces an entry with the same GUID instead of adding a
            // second one.
            BaseUnityPlugin plugin = (BaseUnityPlugin)_manager.AddComponent(pluginType);
            Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
        }

        /// <summary>
        /// Reading stops at the end of input or at "quit", and Quit runs in both cases. Exceptions
        /// from ReadLine or Quit are not caught here.
        /// </summary>
        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with # are skipped without being echoed.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                Say("> " + line);
                // Only the exact word counts after trimming; "quit now" goes to Execute and is
                // reported as an unknown command.
                if (line == "quit") break;
                // Repeated spaces give no empty words, so "move  1  2 3" yields move, 1, 2, 3. A
                // missing argument or a bad number throws, and the message is printed without
                // ending the session.
                try { Execute(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception error)
                {
                    Say("command failed: " + error.Message);
                }
            }
            Quit();
        }

        /// <summary>
        /// word[0] always exists, because Run skips lines that are empty after trimming. Numbers
        /// are parsed with the invariant culture, so a decimal point is always '.'.
        /// </summary>
        private void Execute(string[] word)
        {
            switch (word[0])
            {
                case "frames": Frames(int.Parse(word[1], Invariant)); break;
                // Runs single frames until that much real time has passed. Each frame takes at
                // least about 20 ms, so "wait 0.5" runs about 25 frames and "wait 0" runs none.
                case "wait":
                    Stopwatch clock = Stopwatch.StartNew();
                    double seconds = double.Parse(word[1], Invariant);
                    while (clock.Elapsed.TotalSeconds < seconds) Frames(1);
                    break;
                case "move": Player.m_localPlayer.transform.position = Point(word, 1); break;
                case "spawn": Spawn(word[1], Point(word, 2)); break;
                // Start x y z, then velocity x y z, then an optional owner word: "creature",
                // "player", or anything else for none. Example: "shoot 0 1 0 10 0 0 player".
                case "shoot": Shoot(Point(word, 1), Point(word, 4), word.Length > 7 ? word[7] : "none"); break;
                case "peer": Join(long.Parse(word[1], Invariant), Point(word, 2)); break;
                case "leave": Leave(long.Parse(word[1], Invariant)); break;
                // Target uid, method name, then typed arguments from the fourth word on, in the
                // forms Arguments reads.
                case "rpc": ZRoutedRpc.instance.HandleRoutedRPC(long.Parse(word[1], Invariant), word[2], Arguments(word.Skip(3).ToList()).ToArray()); break;
                // The key name is matched ignoring case; an unknown name throws and is reported.
                case "key": Input.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), word[1], true)); break;
                case "click":
                    int occurrence = 1;
                    // A trailing integer picks which occurrence of the label to click, but only
                    // when there are at least three words. "click Save 2" clicks the second
                    // "Save", while "click 2" clicks a label "2" once.
                    bool numbered = word.Length > 2 && int.TryParse(word[word.Length - 1], NumberStyles.Integer, Invariant, out occurrence);
                    // TryParse leaves 0 when it fails, so the default has to be set again.
                    if (!numbered) occurrence = 1;
                    // Drops the command word and, if present, the trailing number. For click,
                    // Load, Game, 2 this takes two words, giving the label "Load Game".
                    GUI.Click(string.Join(" ", word.Skip(1).Take(word.Length - (numbered ? 2 : 1))), occurrence);
                    break;
                case "screen": foreach (string text in GUI.LastFrame) Say("| " + text); break;
                case "show": Show(); break;
                case "slam": case "lift": case "throw": case "drop": case "letgo": case "seize": case "hurl": case "release":
                case "laser": case "speed":
                    if (!_withSuperViking) { Say("SuperViking is not loaded."); break; }
                    // "laser off" is forwarded as a single action. Only slam and a laser that is
                    // being fired read x y z from the next three words, and only speed reads a
                    // factor; the other powers take no arguments.
                    bool off = word[0] == "laser" && word.Length > 1 && word[1] == "off";
                    bool pointed = (word[0] == "slam" || word[0] == "laser") && !off;
                    string result = SuperVikingCalls.Run(off ? "laser off" : word[0], pointed ? Point(word, 1) : Vector3.zero,
                        word[0] == "speed" ? float.Parse(word[1], Invariant) : 0f);
                    // A null result means the action has nothing to report.
                    if (result != null) Say(result);
                    break;
                default: Say("unknown command: " + word[0]); break;
            }
        }

        /// <summary>Frames at about 50 a second of real time.</summary>
        private static void Frames(int count)
        {
            Stopwatch clock = Stopwatch.StartNew();
            for (int frame = 1; frame <= count; frame++)
            {
                PlayerLoop.RunFrame();
                // Frame n is due n × 20 ms after the start. If frame 3 ends at 45 ms, the loop
                // sleeps 15 ms. A late frame skips the sleep, and lost time is not made up.
                int ahead = frame * 20 - (int)clock.ElapsedMilliseconds;
                if (ahead > 0) Thread.Sleep(ahead);
            }
        }

        private GameObject Make(string name, Vector3 position)
        {
            GameObject made = new GameObject(name);
            made.transform.position = position;
            return made;
        }

        private Player SpawnPlayer(long uid, Vector3 position, string name)
        {
            // The id is (uid, 1), so each uid has exactly one player id, and Leave finds a peer's
            // player by its UserID. The static m_initZDO is assigned just before the ZNetView
            // below is added.
            ZNetView.m_initZDO = ZDOMan.instance.CreateNewZDO(new ZDOID(uid, 1u), position);
            GameObject body = Make("Player(Clone)", position);
            body.AddComponent<ZNetView>();
            Player player = body.AddComponent<Player>();
            player.m_name = name;
            return player;
        }

        /// <summary>
        /// Items, fish and creatures are handled first and return. Any other kind becomes an object
        /// "Kind(Clone)" with a ZNetView plus the parts for that kind; an unknown kind is destroyed
        /// again and reported.
        /// </summary>
        private void Spawn(string kind, Vector3 at)
        {
            switch (kind)
            {
                case "item": ItemDrop.DropItem("Stone", at); return;
                case "fish": ItemDrop.DropItem("Fish", at).gameObject.AddComponent<Fish>(); return;
                // Greyling gets MonsterAI, Deer gets AnimalAI, and the tamed Boar gets MonsterAI
                // with m_tamed set; each is remembered for "shoot ... creature".
                case "creature": _lastCreature = Creature("Greyling", at, Character.Faction.ForestMonsters, false, true); return;
                case "animal": _lastCreature = Creature("Deer", at, Character.Faction.AnimalsVeg, false, false); return;
                case "tamed": _lastCreature = Creature("Boar", at, Character.Faction.ForestMonsters, true, true); return;
            }
            // Capitalises the first letter and adds "(Clone)" the way Unity names copies, so
            // "rock5" becomes "Rock5(Clone)".
            GameObject made = Make(char.ToUpperInvariant(kind[0]) + kind.Substring(1) + "(Clone)", at);
            made.AddComponent<ZNetView>();
            switch (kind)
            {
                case "rock5":
                    // Four 1.5 m child boxes at the corners of a square: section 0 at (-0.8, 0.5,
                    // -0.8), section 1 at (0.8, 0.5, -0.8), section 2 at (-0.8, 0.5, 0.8) and
                    // section 3 at (0.8, 0.5, 0.8). They all exist before MineRock5 is added.
                    for (int section = 0; section < 4; section++)
                    {
                        GameObject part = new GameObject("section" + section);
                        // Passing false keeps the local transform, so the localPosition set next
                        // is relative to the rock.
                        part.transform.SetParent(made.transform, false);
                        part.transform.localPosition = new Vector3(section % 2 == 0 ? -0.8f : 0.8f, 0.5f, section < 2 ? -0.8f : 0.8f);
                        part.AddComponent<BoxCollider>().size = new Vector3(1.5f, 1.5f, 1.5f);
                    }
                    made.AddComponent<MineRock5>();
                    break;
                case "rock": made.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f); made.AddComponent<MineRock>(); break;
                case "tree": made.AddComponent<BoxCollider>().size = new Vector3(0.6f, 8f, 0.6f); made.AddComponent<TreeBase>(); break;
                case "log":
                    // A movable body 6 m long: its box extents of 3 m give a size of 6, larger
                    // than the 2 m default limit for lifting props.
                    made.AddComponent<Rigidbody>();
                    made.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.6f, 6f);
                    made.AddComponent<TreeLog>();
                    break;
                case "destructible": made.AddComponent<BoxCollider>().size = Vector3.one; made.AddComponent<Destructible>(); break;
                default: UnityEngine.Object.Destroy(made); Say("unknown kind: " + kind); break;
            }
        }

        private Character Creature(string name, Vector3 at, Character.Faction faction, bool tamed, bool monster)
        {
            GameObject made = Make(name + "(Clone)", at);
            made.AddComponent<ZNetView>();
            // A 0.8 × 1.8 × 0.8 m body. The Animator and ZSyncAnimation are added so Show can
            // report the animator speed.
            made.AddComponent<BoxCollider>().size = new Vector3(0.8f, 1.8f, 0.8f);
            made.AddComponent<Animator>();
            made.AddComponent<ZSyncAnimation>();
            Character character = made.AddComponent<Humanoid>();
            character.m_faction = faction;
            character.m_tamed = tamed;
            if (monster) made.AddComponent<MonsterAI>(); else made.AddComponent<AnimalAI>();
            return character;
        }

        private void Shoot(Vector3 at, Vector3 velocity, string owner)
        {
            GameObject made = Make("Arrow(Clone)", at);
            made.AddComponent<ZNetView>();
            Projectile projectile = made.AddComponent<Projectile>();
            projectile.m_vel = velocity;
            // Anything other than "creature" or "player" gives no owner.
            projectile.m_owner = owner == "creature" ? _lastCreature : owner == "player" ? Player.m_localPlayer : null;
        }

        private void Join(long uid, Vector3 at)
        {
            // Registers the peer first, then gives it a player at the requested point, named "Peer
            // <uid>".
            ZNet.instance.AddPeer(new ZNetPeer(uid, new ZDOID(uid, 1u)));
            SpawnPlayer(uid, at, "Peer " + uid.ToString(Invariant));
        }

        private void Leave(long uid)
        {
            ZNet.instance.RemovePeer(uid);
            // A copy is iterated, so the loop never walks the game's own player list while players
            // are being destroyed.
            foreach (Player player in Player.GetAllPlayers().ToList())
            {
                if (player.GetZDOID().UserID == uid && player != Player.m_localPlayer) UnityEngine.Object.Destroy(player.gameObject);
            }
        }

        /// <summary>Typed routed-call arguments: i: l: u: f: b: v:x,y,z z:uid:id and p:[ ... ] for a package.</summary>
        private static List<object> Arguments(List<string> words)
        {
            List<object> values = new List<object>();
            for (int index = 0; index < words.Count; index++)
            {
                string word = words[index];
                if (!word.StartsWith("p:[", StringComparison.Ordinal))
                {
                    values.Add(Value(word));
                    continue;
                }
                List<string> items = new List<string>();
                string item = word.Substring(3);
                while (true)
                {
                    bool last = item.EndsWith("]", StringComparison.Ordinal);
                    if (last) item = item.Substring(0, item.Length - 1);
                    if (item.Length > 0) items.Add(item);
                    if (last) break;
                    // A package that never closes consumes every remaining word and then throws.
                    if (++index >= words.Count) throw new FormatException("unclosed p:[");
                    item = words[index];
                }
                ZPackage package = new ZPackage();
                foreach (object value in Arguments(items)) Write(package, value);
                values.Add(package);
            }
            return values;
        }

        private static object Value(string word)
        {
            // The two-character prefix picks the type. A word shorter than two characters makes
            // Substring throw, and Run reports it. For example, "z:2:1" gives ZDOID(2, 1), and b:
            // accepts "true" or "false" in any case.
            string text = word.Substring(2);
            switch (word.Substring(0, 2))
            {
                case "i:": return int.Parse(text, Invariant);
                case "l:": return long.Parse(text, Invariant);
                case "u:": return uint.Parse(text, Invariant);
                case "f:": return float.Parse(text, Invariant);
                case "b:": return bool.Parse(text);
                case "v:": string[] xyz = text.Split(','); return new Vector3(float.Parse(xyz[0], Invariant), float.Parse(xyz[1], Invariant), float.Parse(xyz[2], Invariant));
                case "z:": string[] id = text.Split(':'); return new ZDOID(long.Parse(id[0], Invariant), uint.Parse(id[1], Invariant));
            }
            throw new FormatException("unknown argument " + word);
        }

        private static void Write(ZPackage package, object value)
        {
            // Picks the Write overload by the value's runtime type.
            switch (value)
            {
                case int number: package.Write(number); break;
                case long number: package.Write(number); break;
                case uint number: package.Write(number); break;
                case float number: package.Write(number); break;
                case bool flag: package.Write(flag); break;
                case Vector3 vector: package.Write(vector); break;
                case ZDOID id: package.Write(id); break;
                default: throw new FormatException("a package holds no " + value.GetType().Name);
            }
        }

        private static Vector3 Point(string[] word, int first)
        {
            // Reads three consecutive words from first: in spawn, rock, 1, 0, 2 with first set to
            // 2, this gives (1, 0, 2).
            return new Vector3(float.Parse(word[first], Invariant), float.Parse(word[first + 1], Invariant), float.Parse(word[first + 2], Invariant));
        }

        private void Show()
        {
            // The status line shows 0 sounds when no AudioMan exists.
            Say("Time.timeScale=" + Time.timeScale.ToString("0.###", Invariant) + " fixedDeltaTime=" + Time.fixedDeltaTime.ToString("0.####", Invariant)
                + " soundsPlayed=" + (AudioMan.instance == null ? 0 : AudioMan.instance.m_soundsPlayed)
                + " routedCallsToPeers=" + ZRoutedRpc.instance.m_sentToPeers + " cursor=" + Cursor.lockState + (Cursor.visible ? "/visible" : "/hidden"));
            foreach (ZNetView view in UnityEngine.Object.FindObjectsOfType<ZNetView>())
            {
                GameObject item = view.gameObject;
                StringBuilder text = new StringBuilder();
                // The first non-null component in this order names the object, so a creature is
                // reported as a Character even if it also holds an item. Objects with none of
                // these are skipped.
                Component kind = new Component[] { item.GetComponent<Character>(), item.GetComponent<MineRock5>(), item.GetComponent<MineRock>(),
                    item.GetComponent<TreeBase>(), item.GetComponent<TreeLog>(), item.GetComponent<Destructible>(), item.GetComponent<ItemDrop>(),
                    item.GetComponent<Projectile>(), item.GetComponent<TerrainComp>() }.FirstOrDefault(found => found != null);
                if (kind == null) continue;
                // Prints the ZDO uid, or "-" when the view has no valid ZDO.
                text.Append(kind.GetType().Name).Append(' ').Append(item.name).Append(' ').Append(view.IsValid() ? view.GetZDO().m_uid.ToString() : "-")
                    .Append(" at ").Append(item.transform.position);
                switch (kind)
                {
                    case Character character:
                        text.Append(" health=").Append(character.m_health).Append(" clock=").Append(character.m_clock.ToString("0.###", Invariant));
                        BaseAI ai = item.GetComponent<BaseAI>();
                        if (ai != null) text.Append(" aiClock=").Append(ai.m_clock.ToString("0.###", Invariant));
                        ZSyncAnimation animation = item.GetComponent<ZSyncAnimation>();
                        if (animation != null && animation.m_animator != null) text.Append(" animator=").Append(animation.m_animator.speed.ToString("0.###", Invariant));
                        if (character is Player player)
                        {
                            Transform visual = player.GetVisual().transform;
                            // Each hand shows the position of the bone with that name, or "-" when
                            // there is none.
                            text.Append(" hands=").Append(Bone(visual, "LeftHand")).Append('/').Append(Bone(visual, "RightHand"));
                        }
                        break;
                    case MineRock5 rock5:
                        text.Append(" sections=").Append(string.Join("/", rock5.m_hitAreas.Select(area => area.m_health.ToString("0.#", Invariant))))
                            .Append(" supportUpdates=").Append(rock5.m_supportUpdates);
                        break;
                    case MineRock rock: text.Append(" health=").Append(rock.m_health); break;
                    case TreeBase tree: text.Append(" health=").Append(tree.m_health); break;
                    case TreeLog log: text.Append(" health=").Append(log.m_health); break;
                    case Destructible destructible: text.Append(" health=").Append(destructible.m_health); break;
                    case Projectile projectile: text.Append(" owner=").Append(projectile.m_owner == null ? "none" : projectile.m_owner.name); break;
                    case TerrainComp terrain: text.Append(" modifiedCells=").Append(terrain.m_modifiedCells); break;
                }
                Say(text.ToString());
            }
            // Beams and holograms: every object drawn with lines, by its root.
            foreach (IGrouping<Transform, LineRenderer> drawn in UnityEngine.Object.FindObjectsOfType<LineRenderer>().GroupBy(line => line.transform.root))
            {
                StringBuilder text = new StringBuilder(drawn.Key.name).Append(" at ").Append(drawn.Key.position);
                TextMesh label = drawn.Key.GetComponentInChildren<TextMesh>();
                if (label != null) text.Append(" label=\"").Append(label.text).Append('"');
                // The box starts with zero size at the root and grows to enclose every line point,
                // converted to world space when it is stored locally.
                Bounds extent = new Bounds(drawn.Key.position, Vector3.zero);
                foreach (LineRenderer line in drawn)
                {
                    for (int point = 0; point < line.positionCount; point++)
                    {
                        extent.Encapsulate(line.useWorldSpace ? line.GetPosition(point) : line.transform.TransformPoint(line.GetPosition(point)));
                    }
                }
                text.Append(" lines=").Append(drawn.Count()).Append(" size=").Append(extent.size);
                // Lists the ends of each line only when every line in the group is a two-point
                // world-space segment.
                if (drawn.All(line => line.useWorldSpace && line.positionCount == 2))
                {
                    foreach (LineRenderer line in drawn) text.Append(' ').Append(line.name).Append(' ').Append(line.GetPosition(0)).Append("->").Append(line.GetPosition(1));
                }
                Say(text.ToString());
            }
        }

        private static string Bone(Transform visual, string name)
        {
            // Inactive children are searched too; the first exact name match wins.
            Transform bone = visual.GetComponentsInChildren<Transform>(true).FirstOrDefault(child => child.name == name);
            return bone == null ? "-" : bone.position.ToString();
        }

        private void Quit()
        {
            // A second call does nothing, so Dispose after Run neither destroys the manager twice
            // nor repeats the report.
            if (_manager == null) return;
            UnityEngine.Object.Destroy(_manager);
            _manager = null;
            // Counts the methods that still carry a patch from any owner after the plug-ins were
            // unloaded.
            Say("Methods still patched: " + Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Count > 0));
        }

        private static void Say(string text)
        {
            Console.Out.WriteLine("[Host] " + text);
        }

        /// <summary>Ends the session and clears what the game keeps across it, so a new host starts clean.</summary>
        public void Dispose()
        {
            Quit();
            // Each hierarchy is destroyed once, through its root; the list is built before any
            // object is destroyed.
            foreach (GameObject made in UnityEngine.Object.FindObjectsOfType<Transform>().Select(transform => transform.root.gameObject).Distinct().ToList())
            {
                UnityEngine.Object.Destroy(made);
            }
            // These statics outlive the objects, so they are reset for the next Host.
            Player.m_localPlayer = null;
            Chainloader.PluginInfos.Clear();
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
        }
    }
}

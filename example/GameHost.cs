/*
 * Runs a scripted game session in one process. The constructor tees Console.Out into a buffer,
 * resets the engine loop and adds the plugin type as a component, as a plugin loader would. It
 * then builds the network objects, a flat ground collider and the local player, and runs one
 * frame. Execute takes one typed line, drops trailing comment words, dispatches on the first word
 * and returns only the text written while it ran. Commands address objects as #n, numbers that
 * Number hands out once per ZDO and that Find turns back into the loaded GameObject; Dispose
 * resets the engine again and restores the console.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimRailway.Example
{
    // One game session: a world, the plugin loaded as BepInEx does, the local player and the typed commands.
    public sealed class GameHost : IDisposable
    {
        /// <summary>
        /// Execute returns this for a quit line, and Program stops reading input when it sees it.
        /// </summary>
        public const string QuitReply = "bye";
        /// <summary>
        /// Length of every engine frame in seconds; Run turns a span into whole frames of this
        /// size, so wait 1 gives 50 frames.
        /// </summary>
        private const float FrameTime = 0.02f;
        private readonly StringBuilder _captured = new StringBuilder();
        private readonly TextWriter _console;
        /// <summary>
        /// Number n belongs to _numbered[n - 1], and _numbers maps back the other way. Both only
        /// grow, so a number stays tied to its ZDO after that object unloads, and Find then gives
        /// null rather than another object.
        /// </summary>
        private readonly Dictionary<ZDO, int> _numbers = new Dictionary<ZDO, int>();
        private readonly List<ZDO> _numbered = new List<ZDO>();
        private readonly Player _player;
        private readonly GameObject _playerPrefab;

        public GameHost(string worldFile = null)
        {
            _console = Console.Out;
            // From here on everything written through Console, the plugin's log lines included,
            // reaches both the real console and _captured.
            Console.SetOut(new TeeWriter(_console, _captured));
            // Clears objects left by an earlier session before any new ones are created.
            EngineLoop.Reset();
            // The first type in the ValheimRailway assembly that carries BepInPlugin is taken as
            // the plugin; First throws if there is none.
            Type pluginType = Assembly.Load("ValheimRailway").GetTypes()
                .First(type => type.GetCustomAttribute<BepInPlugin>() != null);
            GameObject loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            // Adding the plugin as a component on an object kept across scene loads lets the
            // engine send it Awake and its later messages.
            loader.AddComponent(pluginType);

            // Null when Program got no argument.
            ZNet.WorldFilePath = worldFile;
            new GameObject("_ZNet").AddComponent<ZNet>();
            GameObject scene = new GameObject("_ZNetScene");
            // The scene object stays inactive until the player prefab is in m_prefabs, so
            // ZNetScene's Awake, which Unity defers until activation, already sees the prefab.
            scene.SetActive(false);
            _playerPrefab = PlayerPrefab();
            scene.AddComponent<ZNetScene>().m_prefabs.Add(_playerPrefab);
            scene.SetActive(true);
            // A 4000 x 2 x 4000 box centred 1 below the origin: its top face is y = 0, and it
            // spans -2000 to 2000 on x and z.
            GameObject ground = new GameObject("terrain") { layer = LayerMask.NameToLayer("terrain") };
            ground.AddComponent<BoxCollider>().size = new Vector3(4000f, 2f, 4000f);
            ground.transform.position = new Vector3(0f, -1f, 0f);
            // The local player has ID 1 and stands at the origin; Number skips players, so it
            // never gets a #n.
            _player = SpawnPlayer(1L, "Player", Vector3.zero);
            _player.SetLocalPlayer();
            // One frame lets Start and the first updates run; Number then gives the objects loaded
            // from the world file the first numbers.
            Run(FrameTime);
            Number();
        }

        /// <summary>
        /// Null for a number never given out, or for one whose object is not loaded now.
        /// </summary>
        public GameObject this[int number] { get { return Find(number); } }

        public Player LocalPlayer { get { return _player; } }

        // Runs one command line and returns all that was shown while it ran.
        public string Execute(string line)
        {
            // Cleared first so the reply holds only this line's output.
            _captured.Clear();
            // Words are split on any whitespace and cut at the first word that starts with # and
            // is not # plus a digit. So use #2 shift # note gives use, #2 and shift, while #12
            // stays a target.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .TakeWhile(word => !word.StartsWith("#") || (word.Length > 1 && char.IsDigit(word[1]))).ToArray();
            // Empty and comment-only lines do nothing and return an empty reply.
            if (words.Length == 0) return string.Empty;
            try
            {
                if (words[0] == "quit") return QuitReply;
                // rest rejoins the arguments with single spaces, so text and console get the line
                // with runs of whitespace collapsed.
                Command(words[0], words.Skip(1).ToArray(), string.Join(" ", words.Skip(1)));
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                Console.WriteLine("? " + line.Trim() + ": " + ex.Message);
            }
            return _captured.ToString();
        }

        private void Command(string verb, string[] args, string rest)
        {
            // Each command that changes the world runs one frame afterwards, so deferred work such
            // as scheduled destroys is done before the next line. hover, look, list and save run
            // none.
            switch (verb)
            {
                case "place":
                    Place(args);
                    return;
                case "remove":
                    _player.RemovePiece(Target(args).GetComponent<Piece>());
                    Run(FrameTime);
                    return;
                case "hover":
                    // Searches the target and its children and reports the first Hoverable found.
                    Hoverable hoverable = Target(args).GetComponentInChildren<Hoverable>();
                    Console.WriteLine(hoverable == null ? "nothing to hover" : hoverable.GetHoverName() + ": " + hoverable.GetHoverText());
                    return;
                case "use":
                    Use(Target(args), args.Skip(1).ToArray());
                    return;
                case "text":
                    TextInput.instance.Answer(rest);
                    Run(FrameTime);
                    return;
                case "console":
                    CommandManager.Instance.Run(rest);
                    Run(FrameTime);
                    return;
                case "player":
                    // player x y z moves the local player there and keeps its rotation.
                    _player.TeleportTo(ReadVector(args, 0), _player.transform.rotation, false);
                    Run(FrameTime);
                    return;
                case "wait":
                    Run(float.Parse(args[0], CultureInfo.InvariantCulture));
                    return;
                case "list":
                    // Numbering first means objects loaded since the last command are listed too;
                    // numbered objects that are not loaded now are left out.
                    Number();
                    for (int i = 0; i < _numbered.Count; i++)
                        if (Find(i + 1) != null) Console.WriteLine(Describe(i + 1, Find(i + 1)));
                    return;
                case "look":
                    Look(Target(args));
                    return;
                case "save":
                    ZNet.instance.Save();
                    Console.WriteLine("saved " + ZNet.WorldFilePath);
                    return;
                default:
                    Console.WriteLine("? unknown command " + verb);
                    return;
            }
        }

        public void Run(float seconds)
        {
            // At least one frame always runs: 0.1 s gives 5 frames, and 0 or a negative span gives
            // 1.
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime));
            for (int i = 0; i < frames; i++) EngineLoop.RunFrame(FrameTime);
        }

        /// <summary>
        /// Takes place name x y z [yaw] [by id]. For example, place P 1 0 2 90 by 7 puts P at (1,
        /// 0, 2), turned 90 degrees about y, as a player with ID 7.
        /// </summary>
        private void Place(string[] args)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(args[0]);
            if (prefab == null || prefab.GetComponent<Piece>() == null) throw new ArgumentException("no piece " + args[0]);
            Vector3 position = ReadVector(args, 1);
            // The fifth word is the yaw only when it is not by itself, so place P 1 0 2 by 7 uses
            // yaw 0.
            float yaw = args.Length > 4 && args[4] != "by" ? float.Parse(args[4], CultureInfo.InvariantCulture) : 0f;
            int by = Array.IndexOf(args, "by");
            // The check by > 0 ignores a by in the name position, and a trailing by with no ID
            // becomes a ? line. A helper player with that ID is spawned 500 below the ground,
            // places the piece and is destroyed, so the local player stays put.
            Player placer = by > 0 ? SpawnPlayer(long.Parse(args[by + 1], CultureInfo.InvariantCulture), "Player" + args[by + 1], new Vector3(0f, -500f, 0f)) : _player;
            // Snapshot of the numbered ZDOs, so only objects new since this placement are printed
            // below.
            HashSet<ZDO> before = new HashSet<ZDO>(_numbered);
            placer.PlacePiece(prefab.GetComponent<Piece>(), position, Quaternion.Euler(0f, yaw, 0f));
            if (placer != _player) ZNetScene.instance.Destroy(placer.gameObject);
            Run(FrameTime);
            // After one frame the new piece's instance exists and Number gives it the next number;
            // only new objects that have a Piece are reported.
            Number();
            for (int i = 0; i < _numbered.Count; i++)
                if (!before.Contains(_numbered[i]) && Find(i + 1) != null && Find(i + 1).GetComponent<Piece>() != null)
                    Console.WriteLine(Describe(i + 1, Find(i + 1)));
        }

        private void Use(GameObject target, string[] keys)
        {
            // Modifier words may follow the target in any order; each is held down only while
            // Interact runs.
            bool shift = keys.Contains("shift"), ctrl = keys.Contains("ctrl"), alt = keys.Contains("alt");
            ZInput.SetKey(KeyCode.LeftShift, shift);
            ZInput.SetKey(KeyCode.LeftControl, ctrl);
            ZInput.SetKey(KeyCode.LeftAlt, alt);
            try
            {
                Interactable interactable = target.GetComponentInChildren<Interactable>();
                // When the Interactable sits on a child, that child is passed to Interact rather
                // than the target itself.
                GameObject go = interactable is Component component ? component.gameObject : target;
                if (!_player.Interact(go, false, shift)) Console.WriteLine("nothing happened");
            }
            finally
            {
                ZInput.SetKey(KeyCode.LeftShift, false);
                ZInput.SetKey(KeyCode.LeftControl, false);
                ZInput.SetKey(KeyCode.LeftAlt, false);
            }
            Run(FrameTime);
        }

        private void Look(GameObject target)
        {
            // Prints the target's pose and its direct children only, then text meshes and lights
            // from the whole subtree, inactive ones included. It adds the speed when the target
            // itself has a TrainConsist.
            Console.WriteLine(Pose(target.transform));
            foreach (Transform child in target.transform)
                Console.WriteLine("  " + Pose(child) + (child.gameObject.activeSelf ? "" : " inactive"));
            foreach (TextMesh text in target.GetComponentsInChildren<TextMesh>(true))
                Console.WriteLine("  text " + text.name + ": " + text.text);
            foreach (Light light in target.GetComponentsInChildren<Light>(true))
                Console.WriteLine("  light " + light.name + ": " + light.type + (light.enabled && light.gameObject.activeInHierarchy ? " on" : " off"));
            Trains.TrainConsist consist = target.GetComponent<Trains.TrainConsist>();
            if (consist != null) Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  speed {0:0.00}", consist.Speed));
        }

        private static string Pose(Transform transform)
        {
            Vector3 euler = transform.eulerAngles;
            // Angles are shown to whole degrees and positions to two decimals, always with a dot
            // whatever the machine's culture.
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} rot ({2:0}, {3:0}, {4:0})", transform.name, Format(transform.position), euler.x, euler.y, euler.z);
        }

        private static string Format(Vector3 v)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);
        }

        private string Describe(int number, GameObject go)
        {
            // An object named X(Clone) at (1, 0, 2) numbered 3 gives #3 X (1.00, 0.00, 2.00).
            return "#" + number + " " + go.name.Replace("(Clone)", "") + " " + Format(go.transform.position);
        }

        private GameObject Target(string[] args)
        {
            // Only #n is accepted. Other words, unknown numbers and unloaded objects raise
            // ArgumentException, and #x raises FormatException; Execute shows both as a ? line.
            GameObject go = args.Length > 0 && args[0].StartsWith("#") ? Find(int.Parse(args[0].Substring(1), CultureInfo.InvariantCulture)) : null;
            if (go == null) throw new ArgumentException("no loaded object " + (args.Length > 0 ? args[0] : ""));
            return go;
        }

        private GameObject Find(int number)
        {
            if (number < 1 || number > _numbered.Count || ZNetScene.instance == null) return null;
            ZNetView view = ZNetScene.instance.FindInstance(_numbered[number - 1]);
            return view != null ? view.gameObject : null;
        }

        private void Number()
        {
            // Numbers follow the order of GetInstances, skipping invalid views, ZDOs already
            // numbered and players. A later call therefore only appends newcomers: with 4
            // numbered, a new object becomes #5.
            foreach (ZNetView view in ZNetScene.instance.GetInstances())
            {
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null || _numbers.ContainsKey(zdo) || view.GetComponent<Player>() != null) continue;
                _numbered.Add(zdo);
                // Read after the Add, the count is the new entry's 1-based number.
                _numbers[zdo] = _numbered.Count;
            }
        }

        private static Vector3 ReadVector(string[] args, int start)
        {
            return new Vector3(float.Parse(args[start], CultureInfo.InvariantCulture),
                float.Parse(args[start + 1], CultureInfo.InvariantCulture),
                float.Parse(args[start + 2], CultureInfo.InvariantCulture));
        }

        // The game's player prefab, as far as the mod looks at it.
        private static GameObject PlayerPrefab()
        {
            // The template lives under an inactive parent so its own components never wake; the
            // instances SpawnPlayer makes from it are the actual players. The capsule is 1.8 tall
            // with its centre at 0.9, so it spans y 0 to 1.8 above the feet.
            GameObject parent = new GameObject("PlayerPrefabs");
            parent.SetActive(false);
            GameObject go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>().useGravity = true;
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.9f, 0f);
            capsule.height = 1.8f;
            capsule.radius = 0.3f;
            go.AddComponent<ZSyncTransform>();
            go.AddComponent<Player>();
            return go;
        }

        private Player SpawnPlayer(long id, string name, Vector3 position)
        {
            Player player = UnityEngine.Object.Instantiate(_playerPrefab, position, Quaternion.identity).GetComponent<Player>();
            player.SetPlayerID(id, name);
            return player;
        }

        /// <summary>
        /// Resets the engine first, then gives Console back its original writer.
        /// </summary>
        public void Dispose()
        {
            EngineLoop.Reset();
            Console.SetOut(_console);
        }

        /// <summary>
        /// Copies every character to both the console and the buffer, and WriteLine(string) stores
        /// a bare \n in the buffer whatever newline the console uses. Other TextWriter overloads
        /// reach these methods through the base class.
        /// </summary>
        private sealed class TeeWriter : TextWriter
        {
            private readonly TextWriter _console;
            private readonly StringBuilder _captured;
            internal TeeWriter(TextWriter console, StringBuilder captured) { _console = console; _captured = captured; }
            public override Encoding Encoding { get { return _console.Encoding; } }
            public override void Write(char value) { _console.Write(value); _captured.Append(value); }
            public override void Write(string value) { _console.Write(value); _captured.Append(value); }
            public override void WriteLine(string value) { _console.WriteLine(value); _captured.Append(value).Append('\n'); }
        }
    }
}

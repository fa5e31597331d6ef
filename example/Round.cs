using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EvilTim.Example
{
    /// <summary>
    /// The game's part of one round, and BepInEx's part before it: everything the plugin expects
    /// its hosts to have set up, plus frames, spawns and what players do. It prints only what a
    /// player would notice, so a run reads as a story of the round rather than a frame log.
    /// </summary>
    public sealed class Round : IDisposable
    {
        /// <summary>
        /// A fixed rate makes every run of a scenario take the same frames, so, with the seeded
        /// random numbers, the same output.
        /// </summary>
        public const int FrameRate = 30;

        /// <summary>
        /// Spread over about 30 m around the origin, so a wandering Tim passes them in list order
        /// (the stand-in's search does not shuffle) and a scenario can tell where he walks next.
        /// </summary>
        private static readonly Vector3[] InsideNodes =
        {
            new Vector3(0f, 0f, 15f), new Vector3(12f, 0f, 8f), new Vector3(10f, 0f, -10f),
            new Vector3(-6f, 0f, -14f), new Vector3(-14f, 0f, 0f), new Vector3(-8f, 0f, 12f),
        };

        /// <summary>
        /// Far from the facility's nodes, so a spawn point's nearest node set tells its side.
        /// </summary>
        private static readonly Vector3[] OutsideNodes =
        {
            new Vector3(200f, 0f, 0f), new Vector3(212f, 0f, 10f), new Vector3(195f, 0f, -12f), new Vector3(208f, 0f, -18f),
        };

        private static bool _pluginLoaded;

        private readonly Action<string> _print;
        private readonly float _start;
        private readonly List<Watched> _tims = new List<Watched>();
        private readonly int[] _health;
        private readonly bool[] _dead;

        /// <summary>
        /// Loads the plugin as BepInEx does: from its file, by the attribute that marks it, on a
        /// manager object that outlives every round. Only once, since the plugin registers its
        /// enemies for the whole session.
        /// </summary>
        public static void LoadPlugin()
        {
            if (_pluginLoaded) return;
            _pluginLoaded = true;
            var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "EvilTim.dll"));
            var pluginType = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false));
            var manager = new GameObject("BepInEx_Manager");
            manager.hideFlags = HideFlags.HideAndDontSave;
            manager.AddComponent(pluginType);
        }

        /// <summary>
        /// Players start inside the facility but 50 m south of its nodes, beyond his sight and
        /// hearing, so that the scenario decides when he first notices anyone.
        /// </summary>
        public Round(int players, Action<string> print)
        {
            _print = print;
            _start = Time.time;
            AudioSource.Started += OnClipStarted;

            new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
            var systems = new GameObject("Systems");
            var startOfRound = systems.AddComponent<StartOfRound>();
            var roundManager = systems.AddComponent<RoundManager>();
            var gameNetworkManager = systems.AddComponent<GameNetworkManager>();

            Players = new PlayerControllerB[players];
            _health = new int[players];
            _dead = new bool[players];
            for (var i = 0; i < players; i++)
            {
                var body = new GameObject("Player " + i);
                body.transform.position = new Vector3(3f * i, 0f, -50f);
                var player = body.AddComponent<PlayerControllerB>();
                player.isPlayerControlled = true;
                player.isInsideFactory = true;
                player.playerClientId = (ulong)i;
                var eyes = new GameObject("Camera");
                eyes.transform.SetParent(body.transform, false);
                eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
                player.gameplayCamera = eyes.AddComponent<Camera>();
                Players[i] = player;
                _health[i] = player.health;
            }
            startOfRound.allPlayerScripts = Players;
            // Player 0 plays on this machine, so only the damage sent to player 0 is applied here.
            gameNetworkManager.localPlayerController = Players[0];
            roundManager.insideAINodes = Nodes("AINode", InsideNodes);
            roundManager.outsideAINodes = Nodes("OutsideAINode", OutsideNodes);
        }

        public PlayerControllerB[] Players { get; }

        /// <summary>
        /// Seconds since the round began; the engine's clock keeps running across rounds.
        /// </summary>
        public float Now => Time.time - _start;

        /// <summary>
        /// Spawns as the game's spawner does, from LethalLib's registrations: a type that may not
        /// spawn (rarity 0, or as many alive as its MaxCount allows) is refused.
        /// </summary>
        public EnemyAI Spawn(bool outside, Vector3 position)
        {
            var side = outside ? "outside" : "inside";
            var wanted = outside ? Enemies.SpawnType.Outside : Enemies.SpawnType.Default;
            var entry = Enemies.spawnableEnemies.Find(e => e.spawnType == wanted);
            if (entry == null)
            {
                Print("spawn refused: no enemy is registered to spawn " + side);
                return null;
            }
            var type = entry.enemy;
            if (entry.rarity <= 0)
            {
                Print("spawn refused: " + type.name + " has rarity 0");
                return null;
            }
            var alive = Object.FindObjectsOfType<EnemyAI>().Count(e => e.enemyType == type);
            if (alive >= type.MaxCount)
            {
                Print($"spawn refused: {type.name} is at its maximum ({alive} of {type.MaxCount})");
                return null;
            }

            var ai = Object.Instantiate(type.enemyPrefab, position, Quaternion.identity).GetComponent<EnemyAI>();
            var tim = new Watched(ai, "Tim " + (_tims.Count + 1));
            _tims.Add(tim);
            Print($"{tim.Label} ({type.name}) spawns {side} at {Where(position)}");
            return ai;
        }

        public void Move(int player, Vector3 position, bool outside)
        {
            Players[player].transform.position = position;
            Players[player].isInsideFactory = !outside;
            Print($"player {player} moves to {Where(position)}, {(outside ? "outside" : "inside")}");
        }

        /// <summary>
        /// A noise loud enough to reach every Tim; whether he cares is his own decision.
        /// </summary>
        public void Noise(Vector3 position)
        {
            Print("noise at " + Where(position));
            foreach (var tim in Alive()) tim.Ai.DetectNoise(position, 1f);
            Report();
        }

        /// <summary>
        /// One swing at the nearest living Tim, wherever he is: the scenario places the player.
        /// </summary>
        public void Hit(int player)
        {
            var hitter = Players[player];
            var target = Alive().Where(t => !t.Ai.isEnemyDead)
                .OrderBy(t => Vector3.Distance(t.Ai.transform.position, hitter.transform.position)).FirstOrDefault();
            if (target == null)
            {
                Print($"player {player} swings at nothing");
                return;
            }
            Print($"player {player} hits {target.Label}");
            target.Ai.HitEnemy(1, hitter, true);
            Report();
        }

        public void Stun(float seconds)
        {
            Print(string.Format(CultureInfo.InvariantCulture, "every Tim is stunned for {0:0.#} s", seconds));
            foreach (var tim in Alive()) tim.Ai.stunNormalizedTimer = seconds;
        }

        public void Wait(float seconds)
        {
            var frames = Mathf.RoundToInt(seconds * FrameRate);
            for (var i = 0; i < frames; i++)
            {
                World.Step(1f / FrameRate);
                Report();
            }
        }

        public void Dispose()
        {
            AudioSource.Started -= OnClipStarted;
            World.Clear();
        }

        private static GameObject[] Nodes(string tag, Vector3[] positions)
        {
            var nodes = new GameObject[positions.Length];
            for (var i = 0; i < positions.Length; i++)
            {
                nodes[i] = new GameObject(tag + " " + i);
                nodes[i].tag = tag;
                nodes[i].transform.position = positions[i];
            }
            return nodes;
        }

        private IEnumerable<Watched> Alive() => _tims.Where(t => t.Ai != null);

        /// <summary>
        /// Compares what a player can see against the last frame, so each change is told once.
        /// </summary>
        private void Report()
        {
            foreach (var tim in Alive())
            {
                var ai = tim.Ai;
                if (ai.currentBehaviourStateIndex != tim.State)
                {
                    var target = ai.targetPlayer != null ? ", target player " + ai.targetPlayer.playerClientId : "";
                    Print($"{tim.Label}: {StateName(ai, tim.State)} -> {StateName(ai, ai.currentBehaviourStateIndex)} at {Where(ai.transform.position)}{target}");
                    tim.State = ai.currentBehaviourStateIndex;
                }
                var act = ((EvilTimAI)ai).act;
                if (act != tim.Act)
                {
                    if (act == EvilTimAI.ActLookAround) Print($"{tim.Label} stops and looks around at {Where(ai.transform.position)}");
                    else if (act == EvilTimAI.ActVomit) Print($"{tim.Label} vomits at {Where(ai.transform.position)}");
                    tim.Act = act;
                }
                if (ai.enemyHP != tim.Hp)
                {
                    Print($"{tim.Label} HP {tim.Hp} -> {ai.enemyHP}");
                    tim.Hp = ai.enemyHP;
                }
                if (ai.isEnemyDead && !tim.Dead)
                {
                    Print(tim.Label + " dies");
                    tim.Dead = true;
                }
            }
            for (var i = 0; i < Players.Length; i++)
            {
                var player = Players[i];
                if (player.health != _health[i])
                {
                    Print($"player {i} health {_health[i]} -> {player.health}");
                    _health[i] = player.health;
                }
                if (player.isPlayerDead && !_dead[i])
                {
                    Print($"player {i} dies ({player.causeOfDeath})");
                    _dead[i] = true;
                }
            }
        }

        /// <summary>
        /// What changed earlier in the same frame is told first, so a state's first line follows
        /// the state change that chose it.
        /// </summary>
        private void OnClipStarted(AudioSource source, AudioClip clip)
        {
            Report();
            foreach (var tim in Alive())
            {
                if (source == tim.Ai.creatureVoice) Print($"{tim.Label} voice: {clip.name}");
                else if (source == tim.Ai.creatureSFX) Print($"{tim.Label} SFX: {clip.name}");
            }
        }

        private static string StateName(EnemyAI ai, int state) => ai.enemyBehaviourStates[state].name;

        private static string Where(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", p.x, p.y, p.z);

        private void Print(string text) => _print(string.Format(CultureInfo.InvariantCulture, "[{0,6:0.0}s] {1}", Now, text));

        /// <summary>
        /// What was last told of one Tim.
        /// </summary>
        private sealed class Watched
        {
            public Watched(EnemyAI ai, string label)
            {
                Ai = ai;
                Label = label;
                State = ai.currentBehaviourStateIndex;
                Hp = ai.enemyHP;
            }

            public EnemyAI Ai { get; }
            public string Label { get; }
            public int State { get; set; }
            public byte Act { get; set; }
            public int Hp { get; set; }
            public bool Dead { get; set; }
        }
    }
}

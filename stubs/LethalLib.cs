// Stand-in for LethalLib, the modding library that registers content with the game: the network
// prefab maker and the enemy registry; only the members EvilTim, its example and its tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        private static GameObject _holder;

        /// <summary>
        /// The prefab hangs under one inactive, hidden holder, so it takes no part in frames and
        /// its scripts do not wake until the game instantiates a copy of it.
        /// </summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (_holder == null)
            {
                _holder = new GameObject("NetworkPrefabs");
                _holder.hideFlags = HideFlags.HideAndDontSave;
                _holder.SetActive(false);
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(_holder.transform, false);
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }

    public static class Levels
    {
        [Flags]
        public enum LevelTypes
        {
            None = 0,
            All = ~0,
        }
    }

    public static class Enemies
    {
        public enum SpawnType
        {
            Default,
            Daytime,
            Outside,
        }

        /// <summary>
        /// One registration, as the game's spawner reads it.
        /// </summary>
        public class SpawnableEnemy
        {
            public EnemyType enemy;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
            public SpawnType spawnType;
            public TerminalNode terminalNode;
        }

        public static List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        /// <summary>
        /// Types that share a bestiary node share one bestiary entry, so the node gets its file id
        /// only on its first registration; ids count the distinct nodes registered before it.
        /// </summary>
        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, SpawnType spawnType, TerminalNode infoNode)
        {
            if (infoNode != null && !spawnableEnemies.Any(e => e.terminalNode == infoNode))
            {
                infoNode.creatureFileID = spawnableEnemies.Select(e => e.terminalNode).Where(n => n != null).Distinct().Count();
            }
            spawnableEnemies.Add(new SpawnableEnemy
            {
                enemy = enemy,
                rarity = rarity,
                spawnLevels = levelFlags,
                spawnType = spawnType,
                terminalNode = infoNode,
            });
        }
    }
}

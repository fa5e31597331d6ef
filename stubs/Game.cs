// Stand-in for the game's own scripts (enemy base class, enemy and bestiary data, round and sound
// managers, the player controller): only the members EvilTim, its example and its tests call. Fields
// are public, as in the game's scripts, so that instantiating a prefab copies them.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

/// <summary>
/// What the spawner and the enemy read about one kind of enemy.
/// </summary>
public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public AnimationCurve probabilityCurve;
    public AnimationCurve numberSpawnedFalloff;
    public bool useNumberSpawnedFalloff;
    public int spawnInGroupsOf;
    public int increasedChanceInterior;
    public float PowerLevel;
    public int MaxCount;
    public float normalizedTimeInDayToLeave;
    public float stunTimeMultiplier;
    public float doorSpeedMultiplier;
    public float stunGameDifficultyMultiplier;
    public bool canBeStunned;
    public bool canDie;
    public bool canBeDestroyed;
    public bool destroyOnDeath;
    public bool canSeeThroughFog;
    public float pushPlayerForce;
    public float pushPlayerDistance;
    public float loudnessMultiplier;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public MiscAnimation[] miscAnimations;
    public AudioClip[] audioClips;
    public AudioClip hitEnemyVoiceSFX;
}

/// <summary>
/// A terminal page; an enemy's page is its bestiary entry, found by creatureFileID.
/// </summary>
public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType;
    public string creatureName;
    public int creatureFileID;
}

[Serializable]
public class MiscAnimation
{
}

/// <summary>
/// What a player's scanner shows; creatureScanID ties it to the bestiary entry.
/// </summary>
public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int nodeType;
    public int minRange;
    public int maxRange;
    public bool requiresLineOfSight;
    public int creatureScanID;
}

/// <summary>
/// Sits on an enemy's hitbox so that whatever hits the box finds the enemy behind it.
/// </summary>
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
}

/// <summary>
/// A walk over AI nodes that EnemyAI.DoAIInterval advances; serializable so that each
/// instantiated enemy gets its own.
/// </summary>
[Serializable]
public class AISearchRoutine
{
    public List<GameObject> unsearchedNodes = new List<GameObject>();
    public GameObject currentTargetNode;
    public float searchWidth;
    public float searchPrecision;
    public bool loopSearch;
    public bool randomized;
    public bool inProgress;
}

[Serializable]
public class EnemyBehaviourState
{
    public string name;
}

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Strangulation,
    Suffocation,
    Mauling,
    Gunshots,
    Crushing,
    Drowning,
    Abandoned,
    Electrocution,
}

/// <summary>
/// The game's managers: the live one is reachable as Instance while it exists.
/// </summary>
public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
    public static T Instance { get; private set; }

    private void Awake()
    {
        Instance = (T)this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

/// <summary>
/// The round: its players and the layers that block sight.
/// </summary>
public class StartOfRound : Singleton<StartOfRound>
{
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public int collidersAndRoomMaskAndDefault;

    /// <summary>
    /// Computed from the players, so it can never disagree with them. A round without players
    /// has nobody dead, so it is false then.
    /// </summary>
    public bool allPlayersDead
    {
        get
        {
            var anyone = false;
            foreach (var player in allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled) continue;
                if (!player.isPlayerDead) return false;
                anyone = true;
            }
            return anyone;
        }
    }
}

/// <summary>
/// The level's AI nodes, inside the facility and outside on the moon.
/// </summary>
public class RoundManager : Singleton<RoundManager>
{
    public GameObject[] insideAINodes;
    public GameObject[] outsideAINodes;
}

/// <summary>
/// Knows which player is the one playing on this machine.
/// </summary>
public class GameNetworkManager : Singleton<GameNetworkManager>
{
    public PlayerControllerB localPlayerController;
}

/// <summary>
/// Holds the mixer that world sounds are routed through.
/// </summary>
public class SoundManager : Singleton<SoundManager>
{
    public AudioMixer diageticMixer;
}

public static class WalkieTalkie
{
    /// <summary>
    /// Relays a sound to the walkie-talkies near its source. No walkie-talkies exist in the
    /// stand-in world, so there is nobody to relay to and it does nothing.
    /// </summary>
    public static void TransmitOneShotAudio(AudioSource source, AudioClip clip, float volume = 1f)
    {
    }
}

/// <summary>
/// The base of every enemy script: the AI interval, the node search, targeting, hits and death.
/// The host runs the AI; every machine runs the rest.
/// </summary>
public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public NetworkObject thisNetworkObject;
    public float AIIntervalTime;
    public float updatePositionThreshold;
    public float syncMovementSpeed;
    public float exitVentAnimationTime;
    public int enemyHP;
    public float openDoorSpeedMultiplier;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex;
    public int previousBehaviourStateIndex;
    public AISearchRoutine currentSearch;
    public Transform eye;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
    public AudioClip dieSFX;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination;
    public Vector3 destination;
    public GameObject[] allAINodes;
    public bool isOutside;
    public bool isEnemyDead;

    /// <summary>
    /// Seconds of stun left; above 0 the enemy is stunned.
    /// </summary>
    public float stunNormalizedTimer;

    private float _aiIntervalLeft;

    public virtual void Awake()
    {
    }

    public virtual void Start()
    {
    }

    /// <summary>
    /// Only the owner thinks, so DoAIInterval runs on the host alone; the stun wears off
    /// everywhere. The first interval comes on the first frame.
    /// </summary>
    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (stunNormalizedTimer > 0f) stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);
        if (!IsOwner) return;
        _aiIntervalLeft -= Time.deltaTime;
        if (_aiIntervalLeft > 0f) return;
        _aiIntervalLeft = AIIntervalTime;
        DoAIInterval();
    }

    /// <summary>
    /// Advances the search first, so the destination pushed to the agent is the newest one.
    /// </summary>
    public virtual void DoAIInterval()
    {
        WalkSearch();
        if (moveTowardsDestination && agent != null && agent.enabled) agent.SetDestination(destination);
    }

    /// <summary>
    /// Takes the next node once the current one is reached (within searchPrecision, on the flat),
    /// in list order; a looping search starts over from allAINodes when all are visited.
    /// </summary>
    private void WalkSearch()
    {
        var search = currentSearch;
        if (search == null || !search.inProgress) return;
        if (search.currentTargetNode != null)
        {
            var flat = search.currentTargetNode.transform.position - transform.position;
            flat.y = 0f;
            if (flat.magnitude > search.searchPrecision) return;
        }
        if (search.unsearchedNodes.Count == 0 && search.loopSearch && allAINodes != null)
            search.unsearchedNodes.AddRange(allAINodes);
        if (search.unsearchedNodes.Count == 0)
        {
            search.inProgress = false;
            search.currentTargetNode = null;
            return;
        }
        search.currentTargetNode = search.unsearchedNodes[0];
        search.unsearchedNodes.RemoveAt(0);
        SetDestinationToPosition(search.currentTargetNode.transform.position);
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (playHitSFX && enemyType != null && enemyType.hitEnemyVoiceSFX != null && creatureVoice != null)
            creatureVoice.PlayOneShot(enemyType.hitEnemyVoiceSFX);
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (dieSFX != null && creatureVoice != null) creatureVoice.PlayOneShot(dieSFX);
        if (destroy) Destroy(gameObject);
    }

    /// <summary>
    /// Called by whatever makes a noise near the enemy; the base enemy does not react to noise.
    /// </summary>
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        KillEnemy(overrideDestroy);
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        allAINodes = GameObject.FindGameObjectsWithTag(outside ? "OutsideAINode" : "AINode");
    }

    /// <summary>
    /// The stand-in visits the nodes in list order, so where the search starts does not matter.
    /// </summary>
    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        currentSearch = newSearch ?? currentSearch;
        currentSearch.unsearchedNodes = new List<GameObject>(allAINodes);
        currentSearch.currentTargetNode = null;
        currentSearch.inProgress = true;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        search.inProgress = false;
        if (!clear) return;
        search.unsearchedNodes.Clear();
        search.currentTargetNode = null;
    }

    /// <summary>
    /// Every point counts as reachable, since nothing blocks the stand-in's agents.
    /// </summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        destination = position;
        moveTowardsDestination = true;
        return true;
    }

    /// <summary>
    /// The stand-in world has no ship, so cannotBeInShip has nothing to rule out.
    /// </summary>
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool mustBeControlled = false)
    {
        if (playerScript.isPlayerDead) return false;
        if (mustBeControlled && !playerScript.isPlayerControlled) return false;
        return overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside;
    }
}

namespace GameNetcodeStuff
{
    /// <summary>
    /// A player. Damage and fear are applied on the player's own machine, which records them
    /// here.
    /// </summary>
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerDead;
        public bool isPlayerControlled;
        public bool isInsideFactory;
        public PlayerControllerB spectatedPlayerScript;
        public float movementSpeed = 4.6f;
        public ulong playerClientId;
        public Camera gameplayCamera;
        public Vector3 externalForceAutoFade;
        public int health = 100;
        public CauseOfDeath causeOfDeath;
        public float fearLevel;

        /// <summary>
        /// The sound, network call, death animation, fall flag and push have nothing to drive in
        /// the stand-in world; only health and death are kept.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            if (health > 0) return;
            health = 0;
            isPlayerDead = true;
            this.causeOfDeath = causeOfDeath;
        }

        public void JumpToFearLevel(float targetFear, bool onlyGoUp = true)
        {
            if (onlyGoUp && targetFear < fearLevel) return;
            fearLevel = targetFear;
        }
    }
}

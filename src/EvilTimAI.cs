/*
 * Runs one escalating enemy whose decisions are made only on the server. Start runs on every peer
 * and sets up audio, the inside or outside side, health and the map dot, then the server alone
 * runs HostInit to build its roam search, per-player arrays and clip pools. After that,
 * DoAIInterval sends the server to one tick per behaviour state and then to VoiceTick, while
 * Update handles per-frame work: ending timed body actions, attributing kills, vomit and flail
 * damage, and turning in place. State, act, head lock and damage leave the server through
 * SetState, SetAct, SetWatchedPlayer and Hurt, which broadcast ClientRpcs, and only the hit
 * player's own client applies the damage.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using Random = UnityEngine.Random;
using Vector3 = UnityEngine.Vector3;

namespace EvilTim;

/// <summary>
/// Evil Tim escalates through four states: Normal, Awareness, Aggressive and Maximum Freak.
///
/// The server owns every decision and pushes state and voice over ClientRpcs; every client
/// plays the voice locally from the same clip, so nothing drifts.
/// </summary>
public class EvilTimAI : EnemyAI
{
    /// <summary>
    /// These indices are both currentBehaviourStateIndex values and positions in
    /// enemyBehaviourStates (see ApplyState), and their numeric order matters because checks such
    /// as "&lt; StateAggressive" rely on it.
    /// </summary>
    public const int StateNormal = 0;
    public const int StateAwareness = 1;
    public const int StateAggressive = 2;
    public const int StateMaxFreak = 3;

    /// <summary>Body actions.</summary>
    public const byte ActNone = 0;
    /// <summary>
    /// Sent as a byte through SetActClientRpc. Update returns the body to ActNone once actStartTime
    /// + actDuration has passed.
    /// </summary>
    public const byte ActLookAround = 1;
    public const byte ActVomit = 2;

    /// <summary>
    /// VomitWindup holds back the first damage tick for 0.35 + 0.1 s, and VomitTail stops ticks 0.3
    /// s before the act ends. Example: a 2.0 s vomit starting at t=10 can hurt at about 10.45,
    /// 10.95 and 11.45, and stops after 11.7.
    /// </summary>
    public const float VomitWindup = 0.35f;
    public const float VomitTail = 0.3f;

    /// <summary>
    /// Sent as the kind byte of HurtPlayerClientRpc, where it chooses the cause of death and the
    /// fear level.
    /// </summary>
    private const byte HurtFlail = 0;
    private const byte HurtVomit = 1;

    public TimVisual visual;
    public ScanNodeProperties scanNode;
    /// <summary>
    /// Built in Start and turned off in KillEnemy.
    /// </summary>
    [System.NonSerialized] public MeshRenderer mapDot;

    /// <summary>What the body is doing right now, and since when.</summary>
    [System.NonSerialized] public byte act;
    /// <summary>
    /// Both the server (SetAct) and each client (SetActClientRpc) stamp these with their own
    /// Time.time, so on a client the window starts when the RPC arrives.
    /// </summary>
    [System.NonSerialized] public float actStartTime;
    [System.NonSerialized] public float actDuration;

    /// <summary>-1 when nobody in particular is being watched. Synced in Awareness.</summary>
    [System.NonSerialized] public int watchedPlayerId = -1;

    /// <summary>Window over which the watched player's gaze accumulates. Synced in Awareness.</summary>
    [System.NonSerialized] public float awarenessDuration = 10f;

    /// <summary>Next time the body renderers are checked for visibility.</summary>
    private float _nextVisibilityCheckAt;

    /// <summary>
    /// Index of the first clip that resolves from the death-sound setting, or -1 when none
    /// resolves, in which case KillEnemy plays nothing.
    /// </summary>
    private int _deathClip = -1;
    /// <summary>
    /// Makes the death sound and visual snap happen once, even if KillEnemy is called again.
    /// </summary>
    private bool _deathPresented;
    /// <summary>
    /// Base speed that every state's speed multiplier is applied to. HostInit replaces it with a
    /// player's movementSpeed clamped to 3–8, and it stays 4.6 only when no player's movementSpeed
    /// is above 1.
    /// </summary>
    private float _walkSpeed = 4.6f;
    /// <summary>
    /// Random 0.7–1.35 multiplier, rolled again with each juke in Aggressive.
    /// </summary>
    private float _jukeSpeed = 1f;

    /// <summary>
    /// Created only on the server in HostInit, as a looping, randomized node search.
    /// </summary>
    private AISearchRoutine _roam;
    /// <summary>
    /// Guards all server logic in Update, DoAIInterval, DetectNoise and HitEnemy until HostInit has
    /// finished.
    /// </summary>
    private bool _hostReady;
    private bool _investigating;
    private Vector3 _investigatePosition;
    /// <summary>
    /// Deadline after which an investigation ends even if he has not arrived: 25 s for a noise, 20
    /// s for a last known position.
    /// </summary>
    private float _investigateUntil;
    private float _nextPauseAt;
    /// <summary>
    /// Until this time, sight and hearing in Normal are ignored. It is set after a kill and cleared
    /// to 0 when he is hit.
    /// </summary>
    private float _ignorePlayersUntil;
    /// <summary>
    /// Seconds of accumulated sighting in Awareness, compared with the configured
    /// AwarenessDuration.
    /// </summary>
    private float _seenFor;
    private float _lastSeenAt;
    private Vector3 _lastKnownPosition;
    /// <summary>
    /// Start of Aggressive. After AggressiveDuration from this point he escalates to Maximum Freak.
    /// </summary>
    private float _aggressiveSince;
    private float _nextVomitAt;
    private float _nextVomitTickAt;
    private float _nextJukeAt;
    private Vector3 _jukeOffset;
    private float _lastContactAt;
    private float _nextVoiceAt;
    private float _nextFlailCheckAt;
    /// <summary>
    /// -1 means a target was found on the last Aggressive tick. Any other value is when the current
    /// run with no target began.
    /// </summary>
    private float _noTargetSince = -1f;
    /// <summary>
    /// The previous voice clip, passed to PickClip so the same line does not play twice in a row.
    /// </summary>
    private int _lastVoiceClip = -1;
    /// <summary>
    /// Both arrays stay empty until HostInit sizes them to allPlayerScripts, and are indexed by
    /// slot in that array. Loops stop at the shorter of the two lengths.
    /// </summary>
    private float[] _lastHurtAt = new float[0];
    private bool[] _wasDead = new bool[0];

    /// <summary>
    /// Clip indices into TimAssets, resolved once on the server. An empty pool makes PickClip
    /// return -1.
    /// </summary>
    private int[] _normalClips;
    private int[] _awareClips;
    private int[] _aggressiveClips;
    private int[] _freakClips;
    private int[] _vomitClips;

    private static TimConfig Cfg => Plugin.Cfg;

    // ----- lifecycle -----

    public override void Awake()
    {
        // Called before base.Awake and again in Start. An exception from base.Awake is logged and
        // swallowed, so Start still runs.
        TimContent.EnsureStates(this);
        try
        {
            base.Awake();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("EnemyAI.Awake threw: " + e.Message);
        }
    }

    public override void Start()
    {
        TimContent.EnsureStates(this);
        base.Start();
        TimAssets.EnsureRuntime();
        if (visual != null) visual.ApplyMaterials();
        mapDot = TimContent.CreateMapDot(transform);
        SetupAudio();
        ChooseNavigationNodes();
        // The scan ID is copied only when the info node exists and has a non-negative file ID.
        if (scanNode != null && TimContent.InfoNode != null && TimContent.InfoNode.creatureFileID >= 0)
        {
            scanNode.creatureScanID = TimContent.InfoNode.creatureFileID;
        }
        // A health setting of 0 or below gives enemyHP 1, but HitEnemy then skips HP loss because
        // it requires Health > 0, so he cannot die from damage.
        int health = Cfg.Health.Value;
        enemyHP = health > 0 ? health : 1;
        TimContent.Track(this);
        // Every peer runs the setup above. Only the server gets the AI state.
        if (IsServer) HostInit();
    }

    public override void OnDestroy()
    {
        TimContent.Untrack(this);
        base.OnDestroy();
    }

    private void SetupAudio()
    {
        // Volume is clamped to 0–1 and audio range to 5–150 m.
        float volume = TimConfig.Clamp(Cfg.Volume.Value, 0f, 1f);
        float range = TimConfig.Clamp(Cfg.AudioRange.Value, 5f, 150f);
        AudioMixerGroup group = null;
        try
        {
            if (SoundManager.Instance != null && SoundManager.Instance.diageticMixer != null)
            {
                // Uses the first mixer group matching "SFX", falls back to "Master", and leaves
                // the sources on their existing output if both lookups fail or throw.
                AudioMixerGroup[] groups = SoundManager.Instance.diageticMixer.FindMatchingGroups("SFX");
                if (groups == null || groups.Length == 0)
                    groups = SoundManager.Instance.diageticMixer.FindMatchingGroups("Master");
                if (groups != null && groups.Length != 0)
                    group = groups[0];
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Could not find the game's SFX mixer group: " + e.Message);
        }

        foreach (AudioSource source in new AudioSource[] { creatureVoice, creatureSFX })
        {
            if (source == null) continue;
            source.volume = volume;
            source.maxDistance = range;
            if (group != null) source.outputAudioMixerGroup = group;
        }

        int[] death = TimAssets.ResolveClips(Cfg.DeathSound.Value, "Death sound");
        _deathClip = death.Length != 0 ? death[0] : -1;
        // dieSFX is set to a silent clip. The configured death line is played by KillEnemy
        // instead.
        dieSFX = TimAssets.SilentClip;
    }

    /// <summary>Picks inside or outside nodes by whichever set is nearest to the spawn point.</summary>
    private void ChooseNavigationNodes()
    {
        GameObject[] insideNodes = null;
        GameObject[] outsideNodes = null;
        if (RoundManager.Instance != null)
        {
            insideNodes = RoundManager.Instance.insideAINodes;
            outsideNodes = RoundManager.Instance.outsideAINodes;
        }
        // When RoundManager has no nodes for a side, falls back to a scene-wide tag search.
        if (insideNodes == null || insideNodes.Length == 0)
            insideNodes = GameObject.FindGameObjectsWithTag("AINode");
        if (outsideNodes == null || outsideNodes.Length == 0)
            outsideNodes = GameObject.FindGameObjectsWithTag("OutsideAINode");

        float insideDist = NearestNodeDistance(insideNodes);
        float outsideDist = NearestNodeDistance(outsideNodes);
        bool outside;
        // When neither set has any node, the enemy type's outside flag decides. Otherwise the
        // nearer set wins, and a tie goes inside. Example: inside 12 m and outside 40 m gives
        // inside.
        if (float.IsPositiveInfinity(insideDist) && float.IsPositiveInfinity(outsideDist))
            outside = enemyType != null && enemyType.isOutsideEnemy;
        else
            outside = outsideDist < insideDist;

        try
        {
            // isOutside is also assigned directly below, so it is set even if this call throws.
            SetEnemyOutside(outside);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("EnemyAI.SetEnemyOutside threw: " + e.Message);
        }
        GameObject[] nodes = outside ? outsideNodes : insideNodes;
        // allAINodes is replaced only when the chosen set is non-empty.
        if (nodes != null && nodes.Length != 0) allAINodes = nodes;
        isOutside = outside;
        Plugin.Log.LogInfo("Evil Tim spawned " + (outside ? "outside" : "inside") + " at " + transform.position.ToString()
            + " (nearest indoor node " + insideDist.ToString("0.0") + " m, outdoor " + outsideDist.ToString("0.0") + " m).");
    }

    private float NearestNodeDistance(GameObject[] nodes)
    {
        // Compares squared distances and takes one square root at the end. Null, empty or all-null
        // arrays return +Infinity, which the caller reads as "no nodes".
        float best = float.PositiveInfinity;
        if (nodes == null) return best;
        for (int i = 0; i < nodes.Length; i++)
        {
            if (nodes[i] == null) continue;
            float d = (nodes[i].transform.position - transform.position).sqrMagnitude;
            if (d < best) best = d;
        }
        return float.IsPositiveInfinity(best) ? best : Mathf.Sqrt(best);
    }

    /// <summary>Keeps the body on the enemies layer and rendered for a local player on the same side.</summary>
    private void KeepVisible()
    {
        // Runs on every peer, at most every 0.5 s.
        if (Time.time < _nextVisibilityCheckAt || visual == null || visual.bodyRenderers == null) return;
        _nextVisibilityCheckAt = Time.time + 0.5f;
        if (GameNetworkManager.Instance == null) return;
        PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
        if (local == null) return;
        // A dead local player is judged by the player they are spectating.
        if (local.isPlayerDead && local.spectatedPlayerScript != null) local = local.spectatedPlayerScript;
        // Returns when the viewer is on the other side. Example: viewer inside (isInsideFactory
        // true) and Tim outside (isOutside true) are equal values, so nothing is forced.
        if (local.isInsideFactory == isOutside) return;

        foreach (MeshRenderer body in visual.bodyRenderers)
        {
            if (body == null) continue;
            // Writes the layer or enabled flag only when it differs.
            if (body.gameObject.layer != TimContent.EnemiesLayer) body.gameObject.layer = TimContent.EnemiesLayer;
            if (!body.enabled) body.enabled = true;
        }
    }

    private void HostInit()
    {
        _roam = new AISearchRoutine();
        if (_roam.unsearchedNodes == null) _roam.unsearchedNodes = new List<GameObject>();
        // Roam settings: search width 200, precision 5, looping over the nodes in random order.
        _roam.searchWidth = 200f;
        _roam.searchPrecision = 5f;
        _roam.loopSearch = true;
        _roam.randomized = true;

        PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        int count = players != null ? players.Length : 0;
        _lastHurtAt = new float[count];
        _wasDead = new bool[count];
        for (int i = 0; i < count; i++)
        {
            // -100 puts every player far outside both the hit cooldown (at most 1 s) and the 5 s
            // kill window.
            _lastHurtAt[i] = -100f;
            // Null slots count as dead, so WatchForKills does not count them as a new death.
            _wasDead[i] = players[i] == null || players[i].isPlayerDead;
            // The last slot with movementSpeed above 1 sets the walk speed.
            if (players[i] != null && players[i].movementSpeed > 1f)
                _walkSpeed = Mathf.Clamp(players[i].movementSpeed, 3f, 8f);
        }

        _normalClips = TimAssets.ResolveClips(Cfg.NormalLines.Value, "Wandering voice lines");
        _awareClips = TimAssets.ResolveClips(Cfg.AwarenessLines.Value, "Awareness voice lines");
        _aggressiveClips = TimAssets.ResolveClips(Cfg.AggressiveLines.Value, "Aggressive voice lines");
        _freakClips = TimAssets.ResolveClips(Cfg.MaxFreakLines.Value, "Maximum Freak voice lines");
        _vomitClips = TimAssets.ResolveClips(Cfg.VomitSounds.Value, "Vomiting sounds");

        float now = Time.time;
        // The first voice line comes 5–12 s after spawn and the first look-around pause 10–22 s
        // after spawn.
        _nextVoiceAt = now + Random.Range(5f, 12f);
        _nextPauseAt = now + Random.Range(10f, 22f);
        _hostReady = true;
        ApplyMotionForState(StateNormal);
    }

    public override void Update()
    {
        base.Update();
        // The base update and visibility fix run on every peer. Everything after the next line is
        // server-only.
        KeepVisible();
        if (!IsServer || !_hostReady || isEnemyDead) return;

        float now = Time.time;
        // An expired act is cleared first, so the checks below see the current act.
        if (act != ActNone && now >= actStartTime + actDuration) SetAct(ActNone, 0f, -1);
        // Runs before the stun check, so a kill during a stun still calms him.
        WatchForKills(now);
        if (isEnemyDead || stunNormalizedTimer > 0f) return;

        // Vomit ticks and flail ticks never run in the same frame. Flailing only happens in
        // Aggressive or Maximum Freak while not vomiting.
        if (act == ActVomit)
            VomitTick(now);
        else if (currentBehaviourStateIndex >= StateAggressive)
            FlailTick(now);

        // Turns only when he is nearly stopped and has a target: 240°/s while staring in
        // Awareness, 110°/s while vomiting. This also steers the 28° vomit cone.
        if (agent != null && agent.speed < 0.05f && targetPlayer != null)
        {
            if (currentBehaviourStateIndex == StateAwareness || act == ActVomit)
                TurnTowards(targetPlayer.transform.position, act == ActVomit ? 110f : 240f);
        }
    }

    // ----- client rpcs -----

    /// <summary>Clients mirror the behaviour state the server chose.</summary>
    [ClientRpc]
    public void SetStateClientRpc(int state)
    {
        // A received state outside 0–3 is clamped into range.
        ApplyState(Mathf.Clamp(state, StateNormal, StateMaxFreak));
    }

    [ClientRpc]
    public void PlayVoiceClientRpc(int clipIndex)
    {
        AudioClip clip = TimAssets.GetClip(clipIndex);
        if (clip == null || creatureVoice == null || isEnemyDead) return;
        float volume = TimConfig.Clamp(Cfg.Volume.Value, 0f, 1f);
        // Stops the previous line so lines do not overlap. Volume is read from config on each
        // play.
        creatureVoice.Stop();
        creatureVoice.volume = volume;
        creatureVoice.clip = clip;
        creatureVoice.Play();
        // Two-way radios get the line too, the same way vanilla enemy voices do.
        WalkieTalkie.TransmitOneShotAudio(creatureVoice, clip, volume);
    }

    /// <summary>Plays a time-limited body action's sound on every client.</summary>
    [ClientRpc]
    public void SetActClientRpc(byte newAct, float duration, int clipIndex)
    {
        // Copies the act window locally, so client-side visuals can time the action.
        act = newAct;
        actStartTime = Time.time;
        actDuration = duration;
        if (creatureSFX == null) return;
        if (newAct == ActVomit)
        {
            // Physical, not dialogue: play it on the channel that is not his voice.
            AudioClip clip = TimAssets.GetClip(clipIndex);
            // His voice is cut for the vomit, and VoiceTick holds new lines while the act is
            // ActVomit.
            if (creatureVoice != null) creatureVoice.Stop();
            if (clip != null)
            {
                float volume = TimConfig.Clamp(Cfg.Volume.Value, 0f, 1f);
                creatureSFX.Stop();
                creatureSFX.volume = volume;
                creatureSFX.clip = clip;
                creatureSFX.Play();
                WalkieTalkie.TransmitOneShotAudio(creatureSFX, clip, volume);
            }
        }
        // An idle look needs no sound: it is only his head turning.
    }

    /// <summary>Head lock state, so every client tilts his head towards the same player.</summary>
    [ClientRpc]
    public void SetWatchedPlayerClientRpc(int playerId, float awarenessSeconds)
    {
        watchedPlayerId = playerId;
        awarenessDuration = awarenessSeconds;
    }

    [ClientRpc]
    public void CalmDownClientRpc()
    {
        // Clears the act and head lock on each peer and snaps the visual to calm.
        act = ActNone;
        watchedPlayerId = -1;
        if (creatureVoice != null) creatureVoice.Stop();
        if (creatureSFX != null) creatureSFX.Stop();
        if (visual != null) visual.SnapToCalm();
    }

    [ClientRpc]
    public void HurtPlayerClientRpc(int playerId, int damage, Vector3 push, byte kind)
    {
        if (StartOfRound.Instance == null || GameNetworkManager.Instance == null) return;
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        // playerId is the slot in allPlayerScripts, the same index Hurt is given by the server
        // loops.
        if (playerId < 0 || playerId >= players.Length) return;
        PlayerControllerB target = players[playerId];
        // Only the client that controls the targeted player applies the hit, so damage is applied
        // once.
        if (target == null || target != GameNetworkManager.Instance.localPlayerController) return;
        if (target.isPlayerDead || !target.isPlayerControlled) return;

        CauseOfDeath cause = kind == HurtVomit ? CauseOfDeath.Suffocation : CauseOfDeath.Bludgeoning;
        target.DamagePlayer(damage, true, true, cause, 0, false, push);
        if (!target.isPlayerDead)
        {
            // The shove, plus a fear jump.
            target.externalForceAutoFade += push;
            target.JumpToFearLevel(kind == HurtVomit ? 0.6f : 1f, true);
        }
    }

    // ----- damage and death -----

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        // HP is reduced only when the enemy type can die and Health is above 0. Example: Health 3
        // and force 1 gives 3→2→1→0, so the third hit kills him, but only the owner runs the kill.
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (isEnemyDead) return;
        if (enemyType != null && enemyType.canDie && Cfg.Health.Value > 0)
        {
            enemyHP -= force;
            if (enemyHP <= 0)
            {
                if (IsOwner) KillEnemyOnOwnerClient(false);
                return;
            }
        }
        // On the server, a hit in Normal or Awareness goes straight to Aggressive, clears the
        // post-kill grace and targets the hitter. A hit in Aggressive or Maximum Freak changes
        // nothing here.
        if (IsServer && _hostReady && currentBehaviourStateIndex < StateAggressive)
        {
            _ignorePlayersUntil = 0f;
            if (playerWhoHit != null) targetPlayer = playerWhoHit;
            EnterAggressive(Time.time);
        }
    }

    public override void KillEnemy(bool destroy = false)
    {
        // Audio and the act are stopped only on a first, non-destroying death, before the base
        // kill runs.
        bool firstDeath = !_deathPresented;
        if (firstDeath && !destroy)
        {
            if (creatureVoice != null) creatureVoice.Stop();
            if (creatureSFX != null) creatureSFX.Stop();
            act = ActNone;
        }
        base.KillEnemy(destroy);
        // When destroy is true, or the death was already presented, the death clip, calm snap and
        // map-dot hide are skipped.
        if (destroy || !firstDeath) return;

        _deathPresented = true;
        if (creatureVoice != null && _deathClip >= 0)
        {
            AudioClip clip = TimAssets.GetClip(_deathClip);
            if (clip != null)
            {
                float volume = TimConfig.Clamp(Cfg.Volume.Value, 0f, 1f);
                creatureVoice.volume = volume;
                creatureVoice.clip = clip;
                creatureVoice.Play();
            }
        }
        if (visual != null) visual.SnapToCalm();
        if (mapDot != null) mapDot.enabled = false;
    }

    // ----- shared helpers -----

    private void TurnTowards(Vector3 point, float degreesPerSecond)
    {
        // Turns only around the vertical axis and ignores points within 0.1 m (squared 0.01),
        // where LookRotation would be unstable.
        Vector3 flat = point - transform.position;
        flat.y = 0f;
        if (flat.sqrMagnitude < 0.01f) return;
        transform.rotation = Quaternion.RotateTowards(
            transform.rotation, Quaternion.LookRotation(flat), degreesPerSecond * Time.deltaTime);
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (!IsServer || !_hostReady || isEnemyDead || agent == null) return;
        if (StartOfRound.Instance == null) return;

        float now = Time.time;
        // With every player dead he calms to Normal without a kill grace and skips the state and
        // voice ticks.
        if (StartOfRound.Instance.allPlayersDead)
        {
            if (currentBehaviourStateIndex != StateNormal) CalmDown(now, false);
            return;
        }

        // A stun zeroes speed and skips both the state tick and the voice tick.
        if (stunNormalizedTimer > 0f)
        {
            agent.speed = 0f;
            return;
        }

        switch (currentBehaviourStateIndex)
        {
            case StateNormal:
                NormalTick(now);
                break;
            case StateAwareness:
                AwarenessTick(now);
                break;
            case StateAggressive:
                AggressiveTick(now);
                break;
            case StateMaxFreak:
                MaxFreakTick(now);
                break;
        }

        // Runs after the state tick, so a state entered this interval already chooses the new
        // pool. EnterAwareness, EnterAggressive and EnterMaxFreak also pull _nextVoiceAt forward.
        VoiceTick(now);
    }

    // ----- behaviour ticks -----

    /// <summary>Wandering, interrupted only by the occasional stop-and-look-around.</summary>
    private void NormalTick(float now)
    {
        bool acting = act == ActLookAround;
        // Stands still for the whole look-around act.
        agent.speed = acting ? 0f : _walkSpeed * Cfg.NormalSpeed.Value;

        // Sight is checked before investigating or pausing, so spotting a player interrupts both.
        if (now >= _ignorePlayersUntil)
        {
            PlayerControllerB seen = FindVisiblePlayer(Cfg.SightAngle.Value, Cfg.SightRange.Value);
            if (seen != null)
            {
                EnterAwareness(seen, now);
                return;
            }
        }

        if (_investigating)
        {
            float dy = Mathf.Abs(_investigatePosition.y - transform.position.y);
            Vector3 flat = _investigatePosition - transform.position;
            flat.y = 0f;
            // He has arrived within 2.5 m horizontally and 4 m vertically. He also gives up if the
            // agent reports less than 1 m left, or when the deadline passes, and each case ends in
            // a 3.2 s look-around.
            bool arrived = flat.magnitude < 2.5f && dy < 4f;
            bool stuck = agent.isOnNavMesh && !agent.pathPending && agent.remainingDistance < 1f;
            if (arrived || stuck || now >= _investigateUntil)
            {
                _investigating = false;
                SetAct(ActLookAround, 3.2f, -1);
                _nextPauseAt = now + Random.Range(14f, 26f);
            }
            return;
        }

        if (acting) return;

        // Starts the roam again whenever no search is running.
        if (!currentSearch.inProgress && allAINodes != null && allAINodes.Length > 0)
        {
            // Roam the nodes again once the last search has finished.
            base.StartSearch(transform.position, _roam);
        }

        if (now >= _nextPauseAt)
        {
            SetAct(ActLookAround, Random.Range(2.6f, 4.6f), -1);
            _nextPauseAt = now + Random.Range(12f, 26f);
        }
    }

    /// <summary>Heard a noise a player made nearby while wandering, and walks to it.</summary>
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
        // Noise matters only on the server, while alive, unstunned, in Normal and outside the
        // post-kill grace.
        if (!IsServer || !_hostReady || isEnemyDead || stunNormalizedTimer > 0f) return;
        if (currentBehaviourStateIndex != StateNormal) return;

        float now = Time.time;
        if (now < _ignorePlayersUntil) return;
        if (Vector3.Distance(transform.position, noisePosition) > Cfg.HearingDistance.Value) return;
        // Noise is followed only if a targetable player stands within 6 m of it. The current
        // look-around and roam are dropped so that GoTo takes over.
        if (!NoiseCameFromPlayer(noisePosition)) return;

        _investigating = true;
        _investigatePosition = noisePosition;
        _investigateUntil = now + 25f;
        if (act == ActLookAround) SetAct(ActNone, 0f, -1);
        if (currentSearch != null && currentSearch.inProgress) StopSearch(currentSearch, true);
        GoTo(noisePosition);
    }

    private bool NoiseCameFromPlayer(Vector3 noisePosition)
    {
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB p = players[i];
            if (p == null) continue;
            if (!PlayerIsTargetable(p, false, false, true)) continue;
            // Within a step or two of the noise: good enough to say a player caused it.
            if ((p.transform.position - noisePosition).sqrMagnitude < 36f) return true;
        }
        return false;
    }

    private void EnterNormal(float now, bool investigateLastKnown)
    {
        // Clears target, head lock and act, then either walks to the last known position for up to
        // 20 s or resumes roaming.
        targetPlayer = null;
        movingTowardsTargetPlayer = false;
        SetWatchedPlayer(-1);
        if (act != ActNone) SetAct(ActNone, 0f, -1);
        SetState(StateNormal);
        ApplyMotionForState(StateNormal);
        _nextPauseAt = now + Random.Range(10f, 22f);

        if (investigateLastKnown)
        {
            _investigating = true;
            _investigatePosition = _lastKnownPosition;
            _investigateUntil = now + 20f;
            if (currentSearch != null && currentSearch.inProgress) StopSearch(currentSearch, true);
            GoTo(_lastKnownPosition);
            return;
        }

        _investigating = false;
        if (allAINodes != null && allAINodes.Length > 0) base.StartSearch(transform.position, _roam);
    }

    private void EnterAwareness(PlayerControllerB player, float now)
    {
        if (currentSearch != null && currentSearch.inProgress) StopSearch(currentSearch, true);
        _investigating = false;
        targetPlayer = player;
        _seenFor = 0f;
        _lastSeenAt = now;
        _lastKnownPosition = player.transform.position;
        if (act != ActNone) SetAct(ActNone, 0f, -1);
        SetWatchedPlayer((int)player.playerClientId);
        SetState(StateAwareness);
        ApplyMotionForState(StateAwareness);
        _nextVoiceAt = now + 0.5f;
    }

    /// <summary>Awareness -> Aggressive once the watched player has been seen for the configured time.</summary>
    private void AwarenessTick(float now)
    {
        PlayerControllerB player = targetPlayer;
        bool targetable = player != null && PlayerIsTargetable(player, false, false, true);
        // A 180° half-angle skips the cone check in CanSee, so any direction counts. Range is
        // max(SightRange, 10) + 10. Example: SightRange 20 gives 30 m, and SightRange 5 gives 20
        // m.
        bool visible = targetable && CanSee(player, 180f, Mathf.Max(Cfg.SightRange.Value, 10f) + 10f);
        if (visible)
        {
            // Elapsed time, capped at twice the AI interval since the last sighting.
            _seenFor += now - Mathf.Max(_lastSeenAt, now - (AIIntervalTime * 2f));
            _lastSeenAt = now;
            _lastKnownPosition = player.transform.position;
            if (_seenFor >= Cfg.AwarenessDuration.Value)
            {
                EnterAggressive(now);
                return;
            }
            // Close in while staring.
            float flat = FlatDistance(player.transform.position);
            // Walks up until 3.2 m horizontally, then stands and stares while Update turns him.
            if (flat > 3.2f)
            {
                agent.speed = _walkSpeed * Cfg.AwarenessSpeed.Value;
                GoTo(player.transform.position);
            }
            else
            {
                agent.speed = 0f;
            }
            return;
        }

        // Lost them: after a brief grace, back to normal, checking where they were last seen.
        if (!targetable || now - _lastSeenAt > 0.8f)
        {
            EnterNormal(now, targetable || _lastKnownPosition != Vector3.zero);
        }
    }

    // ========================== AGGRESSIVE ==========================

    private void EnterAggressive(float now)
    {
        if (currentSearch != null && currentSearch.inProgress) StopSearch(currentSearch, true);
        _investigating = false;
        if (act != ActNone) SetAct(ActNone, 0f, -1);
        _aggressiveSince = now;
        // The first vomit can come no sooner than 1.2 s. _nextJukeAt = 0 makes the first tick roll
        // a juke.
        _nextVomitAt = now + 1.2f;
        _nextJukeAt = 0f;
        _noTargetSince = -1f;
        // The head lock exists only in Awareness.
        SetWatchedPlayer(-1);
        SetState(StateAggressive);
        ApplyMotionForState(StateAggressive);
        _nextVoiceAt = now;
    }

    private void AggressiveTick(float now)
    {
        if (act == ActVomit)
        {
            // While vomiting he stands still, and the escalation check waits until the act ends.
            agent.speed = 0f;
            return;
        }
        // Escalates once AggressiveDuration has passed, whatever else is happening.
        if (now - _aggressiveSince >= Cfg.AggressiveDuration.Value)
        {
            EnterMaxFreak(now);
            return;
        }

        PlayerControllerB player = NearestTargetablePlayer();
        if (player == null)
        {
            agent.speed = 0f;
            // With no targetable player he stands still, and after more than 3 s in a row he calms
            // down.
            if (_noTargetSince < 0f)
            {
                _noTargetSince = now;
            }
            else if (now - _noTargetSince > 3f)
            {
                CalmDown(now, false);
            }
            return;
        }
        _noTargetSince = -1f;
        targetPlayer = player;
        Vector3 toPlayer = player.transform.position - transform.position;
        toPlayer.y = 0f;
        float dist = toPlayer.magnitude;

        // A vomit needs its cooldown to have passed, a target within VomitRange but beyond 1.2 m,
        // and a clear view within VomitRange + 2.
        if (now >= _nextVomitAt && dist <= Cfg.VomitRange.Value
            && dist > 1.2f && CanSee(player, 180f, Cfg.VomitRange.Value + 2f))
        {
            StartVomit(now);
            return;
        }

        if (now >= _nextJukeAt)
        {
            Vector3 dir = toPlayer.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // The sideways offset is up to ±4 m, scaled by distance / 5 clamped to 0.15–1.
            // Example: at 10 m it is up to 4 m, and at 0.5 m up to 0.6 m. It is rolled again every
            // 0.45–1.1 s.
            float weight = Mathf.Clamp(dist / 5f, 0.15f, 1f);
            _jukeOffset = side * Random.Range(-4f, 4f) * weight;
            _jukeSpeed = Random.Range(0.7f, 1.35f);
            _nextJukeAt = now + Random.Range(0.45f, 1.1f);
        }
        agent.speed = _walkSpeed * Cfg.AggressiveSpeed.Value * _jukeSpeed;
        GoTo(player.transform.position + _jukeOffset);
    }

    private void StartVomit(float now)
    {
        int clip = PickClip(_vomitClips, -1);
        float length = clip >= 0 ? TimAssets.ClipLength(clip) : 2.2f;
        // The act lasts the clip's length clamped to 1.6–3.4 s, or 2.2 s with no clip. Example: a
        // 4 s clip gives 3.4 s, and the next vomit comes 5.4–6.9 s after this one starts.
        float duration = Mathf.Clamp(length, 1.6f, 3.4f);
        agent.speed = 0f;
        SetAct(ActVomit, duration, clip);
        _nextVomitTickAt = now + VomitWindup + 0.1f;
        _nextVomitAt = now + duration + Random.Range(2f, 3.5f);
    }

    private void VomitTick(float now)
    {
        if (now < _nextVomitTickAt) return;
        // No damage in the final VomitTail seconds of the act.
        if (now > actStartTime + actDuration - VomitTail) return;
        _nextVomitTickAt = now + 0.5f;

        int damage = Cfg.VomitDamage.Value;
        if (damage <= 0) return;
        float range = Cfg.VomitRange.Value;

        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB p = players[i];
            if (p == null) continue;
            if (!PlayerIsTargetable(p, false, false, true)) continue;
            Vector3 to = p.transform.position - transform.position;
            // Players more than 3 m above or below are skipped.
            if (Mathf.Abs(to.y) > 3f) continue;
            to.y = 0f;
            float dist = to.magnitude;
            if (dist > range) continue;
            // Beyond 1 m a player must be within 28° of his facing. Closer players are hit from
            // any angle.
            if (dist > 1f && Vector3.Angle(transform.forward, to) > 28f) continue;
            if (!ClearLineTo(p)) continue;
            // Each player in the cone is hit every 0.5 s tick, with a 3 m/s horizontal push away
            // from him.
            Hurt(i, damage, to.normalized * 3f, HurtVomit, now);
        }
    }

    // ========================== MAXIMUM FREAK ==========================

    private void EnterMaxFreak(float now)
    {
        if (act != ActNone) SetAct(ActNone, 0f, -1);
        // Contact timing starts at entry.
        _lastContactAt = now;
        SetState(StateMaxFreak);
        ApplyMotionForState(StateMaxFreak);
        _nextVoiceAt = now;
    }

    private void MaxFreakTick(float now)
    {
        PlayerControllerB player = NearestTargetablePlayer();
        if (player != null)
        {
            targetPlayer = player;
            agent.speed = _walkSpeed * Cfg.MaxFreakSpeed.Value;
            GoTo(player.transform.position);
            // Contact is refreshed within 8 m horizontally, or with a clear line of sight up to 60
            // m in any direction. Time with no target also counts toward the timeout.
            if (FlatDistance(player.transform.position) < 8f || CanSee(player, 180f, 60f)) _lastContactAt = now;
        }
        else
        {
            agent.speed = 0f;
        }

        if (now - _lastContactAt > Cfg.LoseTargetTimeout.Value)
        {
            CalmDown(now, false);
        }
    }

    /// <summary>
    /// Melee that actually touches. Damage-only: nothing is parented to the player and
    /// nothing is dropped. Each player has their own hit cooldown.
    /// </summary>
    private void FlailTick(float now)
    {
        if (now < _nextFlailCheckAt) return;
        // Checked every 0.1 s.
        _nextFlailCheckAt = now + 0.1f;

        bool maxFreak = currentBehaviourStateIndex == StateMaxFreak;
        int damage = Cfg.AttackDamage.Value;
        // Example: damage 15 with multiplier 1.25 gives 18.75, which rounds to 19.
        if (maxFreak) damage = Mathf.RoundToInt(damage * Cfg.MaxFreakDamageMultiplier.Value);
        if (damage <= 0) return;

        float range = Cfg.FlailRange.Value;
        // The per-player cooldown is 1 s in Aggressive and 0.7 s in Maximum Freak.
        float cooldown = maxFreak ? 0.7f : 1f;
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        for (int i = 0; i < players.Length && i < _lastHurtAt.Length; i++)
        {
            if (now - _lastHurtAt[i] < cooldown) continue;
            PlayerControllerB p = players[i];
            if (p == null) continue;
            if (!PlayerIsTargetable(p, false, false, true)) continue;
            Vector3 to = p.transform.position - transform.position;
            if (Mathf.Abs(to.y) > 2.5f) continue;
            to.y = 0f;
            if (to.magnitude > range) continue;
            if (!ClearLineTo(p)) continue;

            // A player standing exactly on him is pushed along his facing. The push is 10 (16 in
            // Maximum Freak) horizontally plus 2 upward.
            Vector3 dir = to.sqrMagnitude > 0.001f ? to.normalized : transform.forward;
            Hurt(i, damage, dir * (maxFreak ? 16f : 10f) + Vector3.up * 2f, HurtFlail, now);
        }
    }

    private void Hurt(int playerId, int damage, Vector3 push, byte kind, float now)
    {
        // The hit time is recorded before sending, which feeds both the flail cooldown and kill
        // attribution.
        if (playerId < 0 || playerId >= _lastHurtAt.Length) return;
        _lastHurtAt[playerId] = now;
        HurtPlayerClientRpc(playerId, damage, push, kind);
    }

    /// <summary>"Killed someone" without hooking vanilla's private death paths: a player
    /// going from alive to dead while Tim hurt them recently is his work.</summary>
    private void WatchForKills(float now)
    {
        if (StartOfRound.Instance == null) return;
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        bool killed = false;
        // Runs every frame on the server, so _wasDead tracks each slot's last seen state.
        for (int i = 0; i < players.Length && i < _wasDead.Length; i++)
        {
            bool dead = players[i] == null || players[i].isPlayerDead;
            // A new death counts when Tim hurt that slot within 5 s. Example: hurt at t=40 and
            // dead at t=44 counts, while dead at t=46 does not.
            if (dead && !_wasDead[i] && now - _lastHurtAt[i] < 5f) killed = true;
            _wasDead[i] = dead;
        }
        // A kill while in Normal changes nothing.
        if (killed && currentBehaviourStateIndex != StateNormal)
        {
            CalmDown(now, true);
        }
    }

    private void CalmDown(float now, bool afterKill)
    {
        // The act is cleared before EnterNormal, so EnterNormal sends no extra SetAct RPC.
        act = ActNone;
        CalmDownClientRpc();
        // Only a kill starts the grace period in which players are ignored.
        if (afterKill) _ignorePlayersUntil = now + Cfg.CalmAfterKill.Value;
        EnterNormal(now, false);
        // The next line comes 2.5 s after a kill, otherwise 4–9 s later.
        _nextVoiceAt = now + (afterKill ? 2.5f : Random.Range(4f, 9f));
    }

    // ========================== MOTION / NAV ==========================

    private void ApplyMotionForState(int state)
    {
        // Sets the entry speed as the walk speed times the state's multiplier, for example 4.6 ×
        // 1.5 = 6.9. The ticks then overwrite the speed. The default branch covers Maximum Freak
        // and any other value.
        if (agent == null) return;
        switch (state)
        {
            case StateNormal:
                agent.speed = _walkSpeed * Cfg.NormalSpeed.Value;
                agent.acceleration = 10f;
                agent.angularSpeed = 200f;
                openDoorSpeedMultiplier = 1f;
                break;
            case StateAwareness:
                agent.speed = _walkSpeed * Cfg.AwarenessSpeed.Value;
                agent.acceleration = 14f;
                agent.angularSpeed = 280f;
                openDoorSpeedMultiplier = 1.2f;
                break;
            case StateAggressive:
                agent.speed = _walkSpeed * Cfg.AggressiveSpeed.Value;
                agent.acceleration = 30f;
                agent.angularSpeed = 500f;
                openDoorSpeedMultiplier = 2f;
                break;
            default:
                agent.speed = _walkSpeed * Cfg.MaxFreakSpeed.Value;
                agent.acceleration = 45f;
                agent.angularSpeed = 600f;
                openDoorSpeedMultiplier = 3.5f;
                break;
        }
    }

    private void GoTo(Vector3 position)
    {
        // The direct agent call is made only when the agent is enabled and on a NavMesh.
        SetDestinationToPosition(position, false);
        if (agent.enabled && agent.isOnNavMesh) agent.SetDestination(destination);
    }

    private float FlatDistance(Vector3 position)
    {
        Vector3 flat = position - transform.position;
        flat.y = 0f;
        return flat.magnitude;
    }

    private PlayerControllerB NearestTargetablePlayer()
    {
        // Ignores sight and walls. On a distance tie the first slot wins.
        PlayerControllerB best = null;
        float bestDist = float.MaxValue;
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB p = players[i];
            if (p == null) continue;
            if (!PlayerIsTargetable(p, false, false, true)) continue;
            float d = (p.transform.position - transform.position).sqrMagnitude;
            if (d < bestDist)
            {
                bestDist = d;
                best = p;
            }
        }
        return best;
    }

    /// <summary>Nearest targetable player inside the eye's view cone.</summary>
    private PlayerControllerB FindVisiblePlayer(float halfAngle, float range)
    {
        PlayerControllerB best = null;
        float bestDist = float.MaxValue;
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB p = players[i];
            if (p == null) continue;
            if (!PlayerIsTargetable(p, false, false, true)) continue;
            if (!CanSee(p, halfAngle, range)) continue;
            float d = (p.transform.position - transform.position).sqrMagnitude;
            if (d < bestDist)
            {
                bestDist = d;
                best = p;
            }
        }
        return best;
    }

    private bool CanSee(PlayerControllerB player, float halfAngle, float range)
    {
        // Measures from the eye to the player's camera, in 3D, and fails when either is missing.
        // Angles of 179° or more skip the cone test, and the linecast ignores triggers.
        if (eye == null || player.gameplayCamera == null) return false;
        Vector3 target = player.gameplayCamera.transform.position;
        Vector3 to = target - eye.position;
        if (to.magnitude > range) return false;
        if (halfAngle < 179f && Vector3.Angle(eye.forward, to) > halfAngle) return false;
        return !Physics.Linecast(eye.position, target, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
            QueryTriggerInteraction.Ignore);
    }

    private bool ClearLineTo(PlayerControllerB player)
    {
        // With no eye or camera this returns true, so damage is not blocked the way CanSee would
        // be.
        if (eye == null || player.gameplayCamera == null) return true;
        return !Physics.Linecast(eye.position, player.gameplayCamera.transform.position,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    // ========================== VOICE ==========================

    /// <summary>Plays a line from the current state's pool, then waits for the clip plus a
    /// state-dependent gap before the next one.</summary>
    private void VoiceTick(float now)
    {
        if (now < _nextVoiceAt) return;
        // No new lines start during a vomit.
        if (act == ActVomit) return;

        int[] pool;
        float gap;
        switch (currentBehaviourStateIndex)
        {
            case StateNormal:
                pool = _normalClips;
                float lo = Cfg.NormalVoiceMinGap.Value;
                // If the maximum gap is set below the minimum it is raised to match. Example:
                // minimum 8 and maximum 5 gives exactly 8.
                float hi = Mathf.Max(Cfg.NormalVoiceMaxGap.Value, lo);
                gap = Random.Range(lo, hi);
                break;
            case StateAwareness:
                pool = _awareClips;
                gap = Random.Range(1.4f, 3.2f);
                break;
            case StateAggressive:
                pool = _aggressiveClips;
                gap = Random.Range(0.4f, 1.2f);
                break;
            default:
                pool = _freakClips;
                gap = Random.Range(0.15f, 0.6f);
                break;
        }

        int clip = PickClip(pool, _lastVoiceClip);
        if (clip < 0)
        {
            // An empty pool is tried again in 5 s.
            _nextVoiceAt = now + 5f;
            return;
        }
        _lastVoiceClip = clip;
        _nextVoiceAt = now + TimAssets.ClipLength(clip) + gap;
        PlayVoiceClientRpc(clip);
    }

    private static int PickClip(int[] pool, int avoid)
    {
        if (pool == null || pool.Length == 0) return -1;
        // A single-clip pool repeats that clip. Otherwise there are up to six random draws that
        // avoid the last clip, then pool[0], which may equal it.
        if (pool.Length == 1) return pool[0];
        for (int attempt = 0; attempt < 6; attempt++)
        {
            int candidate = pool[Random.Range(0, pool.Length)];
            if (candidate != avoid) return candidate;
        }
        return pool[0];
    }

    // ========================== HELPERS ==========================

    private void SetState(int state)
    {
        // Applies locally first, then broadcasts. Setting the current state again does nothing.
        if (currentBehaviourStateIndex == state) return;
        ApplyState(state);
        SetStateClientRpc(state);
    }

    private void ApplyState(int state)
    {
        // A repeated state leaves previousBehaviourStateIndex untouched.
        if (currentBehaviourStateIndex == state) return;
        previousBehaviourStateIndex = currentBehaviourStateIndex;
        currentBehaviourStateIndex = state;
        if (enemyBehaviourStates != null && state >= 0 && state < enemyBehaviourStates.Length)
            currentBehaviourState = enemyBehaviourStates[state];
    }

    private void SetAct(byte newAct, float duration, int clip)
    {
        // Server-side act change, broadcast so each client plays the matching sound.
        act = newAct;
        actStartTime = Time.time;
        actDuration = duration;
        SetActClientRpc(newAct, duration, clip);
    }

    private void SetWatchedPlayer(int playerId)
    {
        // Sends only when the ID or the configured duration differs. watchedPlayerId changes only
        // through the RPC.
        if (watchedPlayerId == playerId && Mathf.Approximately(awarenessDuration, Cfg.AwarenessDuration.Value)) return;
        SetWatchedPlayerClientRpc(playerId, Cfg.AwarenessDuration.Value);
    }
}

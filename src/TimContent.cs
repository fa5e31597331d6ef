/*
 * Builds the enemy's content in code and registers it with LethalLib: one shared bestiary entry
 * and two enemy types, indoor and outdoor, each with its own network prefab. Register looks up the
 * layer numbers first, because BuildPrefab, Child and CreateMapDot read those fields when they
 * create GameObjects. Each prefab gets a kinematic rigidbody, a NavMeshAgent, the EvilTimAI, a
 * trigger hitbox, eye and audio anchors, a scan node and a mesh hierarchy built from
 * TimAssets.Parts, whose joints are handed to TimVisual. A list of live instances feeds
 * RefreshMaxCounts, which splits one configured spawn cap between the two types.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace EvilTim
{
    internal static class TimContent
    {
        // -------------------------------------------------------------- constants
        public const float ModelHeight = 1.95f;

        // --------------------------------------------------------------- content
        public static EnemyType InsideType;
        public static EnemyType OutsideType;
        public static TerminalNode InfoNode;

        public static void Register()
        {
            var c = Plugin.Cfg;
            // LayerOr keeps the field's current default when the game has no layer of that name.
            EnemiesLayer   = LayerOr("Enemies",   EnemiesLayer);
            MapRadarLayer  = LayerOr("MapRadar",  MapRadarLayer);
            ScanNodeLayer  = LayerOr("ScanNode",  ScanNodeLayer);

            InfoNode = ScriptableObject.CreateInstance<TerminalNode>();
            InfoNode.name = "EvilTimFile";
            // HideAndDontSave keeps the node out of the hierarchy and stops Unity unloading it as
            // an unused asset.
            InfoNode.hideFlags = HideFlags.HideAndDontSave;
            InfoNode.creatureName = "Evil Tim";
            InfoNode.creatureFileID = -1;
            InfoNode.clearPreviousText = true;
            InfoNode.maxCharactersToType = 35;
            InfoNode.displayText =
                "EVIL TIM\n\n" +
                "Sigurd's danger level: 70%, then 0%, then 70% again\n\n" +
                "Scientific name: Homo longibrachius\n\n" +
                "A tall Dutch man in a green shirt whose arms reach his knees. " +
                "Most of the time he strolls around minding his own business and muttering to himself. " +
                "He will walk over to check out a noise, and that is all he does about it.\n\n" +
                "Do not let him LOOK at you. If he keeps you in sight for about ten seconds his arms start twitching, " +
                "then he loses it completely: flailing, vomiting, and finally sprinting at whoever is closest " +
                "with his arms above his head. Break line of sight early and he forgets about you.\n\n" +
                "Once he has killed somebody he calms down on the spot and walks off as if nothing happened.\n\n" +
                "i asked him what scran means. he looked at me for nine seconds. i left -Sigurd\n\n";

            // Both types share the enemy name and the info node but get separate assets, prefabs
            // and spawn settings; only the second is flagged isOutsideEnemy.
            InsideType  = CreateType("EvilTim", outside: false);
            OutsideType = CreateType("EvilTimOutside", outside: true);

            // Caps are set before registration; with no live Tims tracked, both equal the
            // configured MaxCount.
            RefreshMaxCounts();
            // The indoor type uses the default spawn type at IndoorRarity, the outdoor one the
            // Outside spawn type at OutdoorRarity, both on every level type.
            LethalLib.Modules.Enemies.RegisterEnemy(InsideType,
                c.IndoorRarity.Value, LethalLib.Modules.Levels.LevelTypes.All,
                LethalLib.Modules.Enemies.SpawnType.Default, InfoNode);
            LethalLib.Modules.Enemies.RegisterEnemy(OutsideType,
                c.OutdoorRarity.Value, LethalLib.Modules.Levels.LevelTypes.All,
                LethalLib.Modules.Enemies.SpawnType.Outside, InfoNode);
        }

        private static EnemyType CreateType(string name, bool outside)
        {
            var c = Plugin.Cfg;
            var t = ScriptableObject.CreateInstance<EnemyType>();
            t.name = name;
            t.hideFlags = HideFlags.HideAndDontSave;
            t.enemyName = "Evil Tim";
            t.isOutsideEnemy = outside;
            t.isDaytimeEnemy = false;
            // Flat curves of 1 over 0..1 give the same spawn probability at any time, and the
            // number-spawned falloff is switched off.
            t.probabilityCurve = AnimationCurve.Constant(0, 1, 1);
            t.numberSpawnedFalloff = AnimationCurve.Constant(0, 1, 1);
            t.useNumberSpawnedFalloff = false;
            t.spawnInGroupsOf = 1;
            t.increasedChanceInterior = -1;
            t.PowerLevel = c.PowerLevel.Value;
            // A negative configured cap becomes 0; RefreshMaxCounts later overwrites this value as
            // Tims are tracked and untracked.
            t.MaxCount = Mathf.Max(0, c.MaxCount.Value);
            t.normalizedTimeInDayToLeave = 1f;
            t.stunTimeMultiplier = 1f;
            t.doorSpeedMultiplier = 1f;
            t.stunGameDifficultyMultiplier = 0f;
            t.canBeStunned = true;
            // With Health at 0 or below the type cannot die, while BuildPrefab still gives the AI
            // at least 1 HP.
            t.canDie = c.Health.Value > 0;
            t.canBeDestroyed = true;
            t.destroyOnDeath = false;
            t.canSeeThroughFog = false;
            t.pushPlayerForce = 0f;
            t.pushPlayerDistance = 0f;
            t.loudnessMultiplier = 1f;
            t.miscAnimations = new MiscAnimation[0];
            t.audioClips = new AudioClip[0];
            // The prefab is built last because BuildPrefab stores this type on the AI component.
            t.enemyPrefab = BuildPrefab(name, t);
            return t;
        }

        /// <summary>
        /// Gives both enemy types the configured hurt sound, or none if it cannot be resolved.
        /// </summary>
        public static void AssignTypeAudio()
        {
            // Only the first resolved clip is used, and an empty result sets the sound to null;
            // the null checks let this run before Register has created the types.
            int[] hurt = TimAssets.ResolveClips(Plugin.Cfg.HurtSound.Value, "Hurt sound");
            AudioClip clip = hurt.Length > 0 ? TimAssets.GetClip(hurt[0]) : null;
            if (InsideType  != null) InsideType.hitEnemyVoiceSFX  = clip;
            if (OutsideType != null) OutsideType.hitEnemyVoiceSFX = clip;
        }

        // --------------------------------------------------------------- prefab
        public static int EnemiesLayer = 19;
        /// <summary>
        /// These defaults apply only when LayerOr finds no layer of that name.
        /// </summary>
        public static int MapRadarLayer = 14;
        public static int ScanNodeLayer = 22;

        private static GameObject BuildPrefab(string name, EnemyType type)
        {
            // The clamped scale drives the agent height, hitbox, eye, scan node and sound
            // positions; at scale 1.5 the height is 1.95 * 1.5 = 2.925.
            float s = TimConfig.Clamp(Plugin.Cfg.ModelScale.Value, 0.5f, 3f);
            float height = ModelHeight * s;

            var prefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab(name);
            prefab.layer = EnemiesLayer;
            TrySetTag(prefab, "Enemy");

            // Kinematic with no gravity, so physics does not move him and the NavMeshAgent does.
            var rb = prefab.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;

            var agent = prefab.AddComponent<NavMeshAgent>();
            // Only the agent height follows the model scale; radius, speed and acceleration stay
            // fixed.
            agent.radius = 0.45f;
            agent.height = height;
            agent.baseOffset = 0f;
            agent.speed = 2.8f;
            agent.angularSpeed = 220f;
            agent.acceleration = 12f;
            agent.stoppingDistance = 0f;
            agent.autoBraking = true;

            var ai = prefab.AddComponent<EvilTimAI>();
            ai.enemyType = type;
            ai.agent = agent;
            // The NetworkObject is looked up on the prefab that CreateNetworkPrefab made.
            ai.thisNetworkObject = prefab.GetComponent<NetworkObject>();
            ai.AIIntervalTime = 0.2f;
            ai.updatePositionThreshold = 0.3f;
            ai.syncMovementSpeed = 0.2f;
            ai.exitVentAnimationTime = 1f;
            // Health is floored at 1 HP.
            ai.enemyHP = Mathf.Max(1, Plugin.Cfg.Health.Value);
            ai.openDoorSpeedMultiplier = 1f;
            // EnsureStates can rebuild these states and the search routine if they are missing
            // later.
            ai.enemyBehaviourStates = NewStates();
            ai.currentSearch = new AISearchRoutine();

            // trigger hitbox over his whole height
            var hitbox = Child(prefab, "Collision", EnemiesLayer);
            TrySetTag(hitbox, "Enemy");
            var col = hitbox.AddComponent<CapsuleCollider>();
            col.isTrigger = true;
            // Direction 1 runs the capsule along Y, and centring it at half the height puts its
            // bottom at the feet.
            col.direction = 1;
            col.radius = 0.5f;
            col.height = height;
            col.center = new Vector3(0f, height * 0.5f, 0f);
            // EnemyAICollisionDetect passes contacts with this trigger to the AI through
            // mainScript.
            var detect = hitbox.AddComponent<EnemyAICollisionDetect>();
            detect.mainScript = ai;

            // eye and sound sources follow the model scale
            var eye = Child(prefab, "Eye", EnemiesLayer);
            // At scale 2 the eye sits 3.2 units up and 0.4 forward.
            eye.transform.localPosition = new Vector3(0f, 1.6f * s, 0.2f * s);
            ai.eye = eye.transform;
            ai.creatureVoice = NewAudioSource(Child(prefab, "Voice", EnemiesLayer), 1.75f * s);
            ai.creatureSFX  = NewAudioSource(Child(prefab, "SFX", EnemiesLayer), 1.6f * s);

            var node = Child(prefab, "ScanNode", ScanNodeLayer);
            // The node sits at 62 percent of the scaled height, but its 0.9 by 1.6 by 0.9 box is
            // not scaled.
            node.transform.localPosition = new Vector3(0f, height * 0.62f, 0f);
            var nodeCollider = node.AddComponent<BoxCollider>();
            nodeCollider.isTrigger = true;
            nodeCollider.size = new Vector3(0.9f, 1.6f, 0.9f);
            var scan = node.AddComponent<ScanNodeProperties>();
            scan.headerText = "Evil Tim";
            scan.subText = "Do not let him look at you";
            scan.nodeType = 1;
            scan.minRange = 1;
            scan.maxRange = 14;
            // Scanning works from 1 to 14 units and only with line of sight.
            scan.requiresLineOfSight = true;
            scan.creatureScanID = -1;
            ai.scanNode = scan;

            var model = Child(prefab, "Model", EnemiesLayer);
            // Only the Model object is scaled, so everything built under it, the mouth included,
            // inherits the scale.
            model.transform.localScale = Vector3.one * s;
            var poseRoot = Child(model, "PoseRoot", EnemiesLayer);

            var visual = prefab.AddComponent<TimVisual>();
            visual.ai = ai;
            visual.poseRoot = poseRoot.transform;
            visual.joints = new Transform[(int)Joint.Count];

            var bodies = new System.Collections.Generic.List<MeshRenderer>();
            // made maps each part index to its created transform so later parts can find their
            // parent by index.
            var made = new Transform[TimAssets.Parts.Count];
            for (int i = 0; i < TimAssets.Parts.Count; i++)
            {
                var part = TimAssets.Parts[i];
                // Blob and Dot parts get no GameObject here and stay null in made.
                if (part.Name == "Blob" || part.Name == "Dot") continue;

                // A part whose parent index is negative, points at a skipped part or at one listed
                // later attaches to the pose root, so parts must follow their parents in Parts for
                // the hierarchy to hold.
                Transform parentXform = (part.Parent >= 0 && made[part.Parent] != null)
                    ? made[part.Parent] : poseRoot.transform;
                var go = new GameObject(part.Name);
                go.layer = EnemiesLayer;
                go.transform.SetParent(parentXform, false);
                // pivots are at standard scale; the Model object carries the scale
                go.transform.localPosition = part.Pivot;

                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = part.Mesh;
                var mr = go.AddComponent<MeshRenderer>();
                bodies.Add(mr);

                made[i] = go.transform;
                Joint j;
                // A part whose name parses as a Joint other than Count fills that joint's slot;
                // slots with no matching part stay null.
                if (Enum.TryParse(part.Name, out j) && j != Joint.Count) visual.joints[(int)j] = go.transform;
            }
            visual.bodyRenderers = bodies.ToArray();

            // mouth anchor; falls back to the pose root when the joint is missing
            Transform head = visual.joints[(int)Joint.Head];
            // The mouth hangs off the joint the poses turn as the head, so it moves with it.
            var mouth = new GameObject("Mouth");
            mouth.layer = EnemiesLayer;
            mouth.transform.SetParent(head != null ? head : poseRoot.transform, false);
            // The offset is in the parent's local space and picks up the Model scale.
            mouth.transform.localPosition = new Vector3(0f, 0.066f, 0.105f);
            visual.mouth = mouth.transform;

            ai.visual = visual;
            return prefab;
        }

        /// <summary>
        /// One behaviour state per mood: normal, awareness, aggressive and max freak.
        /// </summary>
        private static EnemyBehaviourState[] NewStates()
        {
            // The names follow the order of the pose cases in TimPose.Evaluate: normal, aware,
            // aggressive, max freak.
            var names = new[] { "Normal", "Awareness", "Aggressive", "MaxFreak" };
            var states = new EnemyBehaviourState[names.Length];
            for (int i = 0; i < states.Length; i++)
            {
                states[i] = new EnemyBehaviourState();
                states[i].name = names[i];
            }
            return states;
        }

        /// <summary>
        /// Makes sure the behaviour states and the search routine exist before they are used.
        /// </summary>
        public static void EnsureStates(EvilTimAI ai)
        {
            // An array shorter than four is replaced wholesale; a longer one keeps its entries and
            // only null slots are filled.
            if (ai.enemyBehaviourStates == null || ai.enemyBehaviourStates.Length < 4)
                ai.enemyBehaviourStates = NewStates();
            for (int i = 0; i < ai.enemyBehaviourStates.Length; i++)
            {
                if (ai.enemyBehaviourStates[i] == null) ai.enemyBehaviourStates[i] = new EnemyBehaviourState();
            }
            // The search routine and its node list are created so later code can use them without
            // null checks.
            if (ai.currentSearch == null) ai.currentSearch = new AISearchRoutine();
            if (ai.currentSearch.unsearchedNodes == null)
                ai.currentSearch.unsearchedNodes = new System.Collections.Generic.List<GameObject>();
        }

        private static int LayerOr(string name, int fallback)
        {
            // NameToLayer returns -1 for an unknown name, which selects the fallback.
            int l = LayerMask.NameToLayer(name);
            return l >= 0 ? l : fallback;
        }

        public static MeshRenderer CreateMapDot(Transform parent)
        {
            // Returns null when the dot mesh or material is not loaded, so callers must handle a
            // missing dot.
            if (TimAssets.DotMesh == null || TimAssets.DotMaterial == null) return null;
            var dot = new GameObject("MapDot");
            dot.layer = MapRadarLayer;
            dot.transform.SetParent(parent, false);
            // a flat disc above him
            dot.transform.localPosition = new Vector3(0f, 1.0f, 0f);
            // Flattened to 0.75 by 0.2 by 0.75, one unit above the parent, on the map radar layer,
            // casting and receiving no shadows.
            dot.transform.localScale = new Vector3(0.75f, 0.2f, 0.75f);
            dot.AddComponent<MeshFilter>().sharedMesh = TimAssets.DotMesh;
            var mr = dot.AddComponent<MeshRenderer>();
            mr.sharedMaterial = TimAssets.DotMaterial;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mr;
        }

        private static GameObject Child(GameObject parent, string name, int layer)
        {
            var go = new GameObject(name);
            go.layer = layer;
            // With worldPositionStays false the child's local transform starts at identity under
            // its parent.
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static AudioSource NewAudioSource(GameObject go, float height)
        {
            go.transform.localPosition = new Vector3(0f, height, 0f);
            var a = go.AddComponent<AudioSource>();
            a.playOnAwake = false;
            a.loop = false;
            // Fully 3D with linear rolloff from 3 units out to the clamped AudioRange; a
            // configured range of 200 becomes 150.
            a.spatialBlend = 1f;
            a.dopplerLevel = 0.2f;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = 3f;
            a.maxDistance = TimConfig.Clamp(Plugin.Cfg.AudioRange.Value, 5f, 150f);
            // Volume is clamped to 0..1.
            a.volume = TimConfig.Clamp(Plugin.Cfg.Volume.Value, 0f, 1f);
            return a;
        }

        private static void TrySetTag(GameObject go, string tag)
        {
            // Unity throws UnityException when the tag is not defined; the warning is logged and
            // building continues untagged.
            try { go.tag = tag; }
            catch (UnityException) { Plugin.Log.LogWarning("The game has no '" + tag + "' tag; skipped."); }
        }

        // ----------------------------------------------------------- spawn caps
        // Live Tims of both types share one configured cap.
        private static readonly System.Collections.Generic.List<EvilTimAI> Live =
            new System.Collections.Generic.List<EvilTimAI>();

        /// <summary>
        /// Track ignores duplicates; both Track and Untrack recompute the caps at once.
        /// </summary>
        public static void Track(EvilTimAI ai) { if (!Live.Contains(ai)) Live.Add(ai); RefreshMaxCounts(); }
        public static void Untrack(EvilTimAI ai) { Live.Remove(ai); RefreshMaxCounts(); }

        public static void RefreshMaxCounts()
        {
            // Does nothing until both types exist.
            if (InsideType == null || OutsideType == null) return;
            int inside = 0, outside = 0;
            // Walks backwards so RemoveAt does not skip entries; destroyed components compare
            // equal to null through Unity's overloaded equality and are dropped.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                var ai = Live[i];
                if (ai == null) { Live.RemoveAt(i); continue; }
                // Anything that is not the outdoor type counts as indoor.
                if (ai.enemyType == OutsideType) outside++; else inside++;
            }
            int cap = Mathf.Max(0, Plugin.Cfg.MaxCount.Value);
            // Each type's cap is the shared cap minus the other type's live count, floored at 0:
            // with cap 3 and one indoor and one outdoor Tim alive, both MaxCounts become 2.
            InsideType.MaxCount = Mathf.Max(0, cap - outside);
            OutsideType.MaxCount = Mathf.Max(0, cap - inside);
        }
    }
}

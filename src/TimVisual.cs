using GameNetcodeStuff;
using UnityEngine;

namespace EvilTim
{
    /// <summary>
    /// Poses the model every frame from what every client knows of the AI (state, act, watched
    /// player, stun, death, voice), so all clients animate him alike without syncing the pose.
    /// </summary>
    public class TimVisual : MonoBehaviour
    {
        /// <summary>Metres per second that count as a full walk (Move = 1): about his Normal speed.</summary>
        private const float WalkSpeed = 2.8f;
        /// <summary>Metres he covers in one stride cycle (two steps), so the feet keep pace with the ground.</summary>
        private const float StrideLength = 2.4f;
        /// <summary>Per-second rates of the exponential eases: states blend over about a third of a second.</summary>
        private const float StateEaseRate = 3f;
        private const float LookAroundEaseRate = 2f;
        private const float FastEaseRate = 10f;
        private const float DeathEaseRate = 2.5f;

        private const int BlobCount = 8;
        /// <summary>One blob every 0.12 s keeps about eight in the air for a one-second flight.</summary>
        private const float BlobInterval = 0.12f;
        private const float BlobLifetime = 1f;
        private const float BlobSpeed = 3.5f;
        private const float BlobSpread = 0.8f;
        private const float Gravity = 9.81f;

        public EvilTimAI ai;
        public Transform poseRoot;
        public Transform[] joints;
        public MeshRenderer[] bodyRenderers;
        public Transform mouth;

        private readonly Pose _pose = new Pose();
        private readonly float[] _weights = { 1f, 0f, 0f, 0f };
        private Vector3 _hipsRest;
        private Vector3 _rootRestPosition;
        private Quaternion _rootRestRotation;
        private Vector3 _lastPosition;
        private float _move;
        private float _walkPhase;
        private float _lookAround;
        private float _lookAroundTime;
        private float _awareness;
        private float _lookYaw;
        private float _lookPitch;
        private float _talk;
        private float _stunned;
        private float _dead;

        private GameObject[] _blobs;
        private Vector3[] _blobVelocities;
        private float[] _blobAges;
        private int _nextBlob;
        private float _nextBlobAt;

        /// <summary>
        /// Called from the AI's Start, after TimAssets.EnsureRuntime has built the material on
        /// first use; until then the renderers have none.
        /// </summary>
        public void ApplyMaterials()
        {
            var material = TimAssets.BodyMaterial;
            if (material == null) return;
            foreach (var body in bodyRenderers) body.sharedMaterial = material;
        }

        /// <summary>
        /// A calm-down or death must not ease out of a flail or a vomit, so the pose drops at once
        /// to plain Normal.
        /// </summary>
        public void SnapToCalm()
        {
            _weights[EvilTimAI.StateNormal] = 1f;
            for (int st = EvilTimAI.StateAwareness; st < _weights.Length; st++) _weights[st] = 0f;
            _lookAround = 0f;
        }

        /// <summary>
        /// Rest offsets are recorded once, since the pose moves the hips and the root from them
        /// every frame.
        /// </summary>
        private void Start()
        {
            var hips = joints[(int)Joint.Hips];
            if (hips != null) _hipsRest = hips.localPosition;
            _rootRestPosition = poseRoot.localPosition;
            _rootRestRotation = poseRoot.localRotation;
            _lastPosition = transform.position;
        }

        /// <summary>Runs after the AI and the agent have moved him this frame.</summary>
        private void LateUpdate()
        {
            float now = Time.time, dt = Time.deltaTime;

            int state = Mathf.Clamp(ai.currentBehaviourStateIndex, 0, _weights.Length - 1);
            for (int st = 0; st < _weights.Length; st++)
                _weights[st] = Ease(_weights[st], st == state ? 1f : 0f, StateEaseRate, dt);

            // Only the horizontal distance counts, so a step down a stair is no stride.
            var step = transform.position - _lastPosition;
            step.y = 0f;
            _lastPosition = transform.position;
            if (dt > 0f) _move = step.magnitude / dt / WalkSpeed;
            _walkPhase = (_walkPhase + step.magnitude / StrideLength * 2f * Mathf.PI) % (2f * Mathf.PI);

            bool looking = ai.act == EvilTimAI.ActLookAround;
            _lookAround = Ease(_lookAround, looking ? 1f : 0f, LookAroundEaseRate, dt);
            // The swing's clock holds when the act ends, so the head eases back without a jump.
            if (looking) _lookAroundTime = now - ai.actStartTime;

            float vomit = 0f;
            if (ai.act == EvilTimAI.ActVomit)
            {
                float since = now - ai.actStartTime, left = ai.actStartTime + ai.actDuration - now;
                vomit = Mathf.Clamp01(Mathf.Min(since / EvilTimAI.VomitWindup, left / EvilTimAI.VomitTail));
                if (since > EvilTimAI.VomitWindup && left > EvilTimAI.VomitTail) ThrowBlobs(now);
            }
            MoveBlobs(dt);

            _stunned = Ease(_stunned, ai.stunNormalizedTimer > 0f ? 1f : 0f, FastEaseRate, dt);
            _dead = Ease(_dead, ai.isEnemyDead ? 1f : 0f, DeathEaseRate, dt);
            _talk = Ease(_talk, ai.creatureVoice != null && ai.creatureVoice.isPlaying ? 1f : 0f, FastEaseRate, dt);
            UpdateLook(dt);

            var input = new PoseInput
            {
                StateWeights = _weights,
                Time = now,
                Move = _move,
                WalkPhase = _walkPhase,
                LookAround = _lookAround,
                LookAroundTime = _lookAroundTime,
                Awareness = _awareness,
                LookYaw = _lookYaw,
                LookPitch = _lookPitch,
                Talk = _talk,
                Vomit = vomit,
                Stunned = _stunned,
                Dead = _dead,
            };
            TimPose.Evaluate(in input, _pose);
            ApplyPose();
        }

        /// <summary>
        /// Awareness builds over the same window the server counts, and the head turns towards the
        /// watched player's camera; both ease back to rest when nobody is watched.
        /// </summary>
        private void UpdateLook(float dt)
        {
            float yaw = 0f, pitch = 0f;
            var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            int id = ai.watchedPlayerId;
            PlayerControllerB watched = players != null && id >= 0 && id < players.Length ? players[id] : null;
            if (id >= 0)
                _awareness = ai.awarenessDuration > 0f ? Mathf.Min(1f, _awareness + dt / ai.awarenessDuration) : 1f;
            else
                _awareness = 0f;

            if (watched != null && watched.gameplayCamera != null)
            {
                // The direction in his own frame gives the angles from his facing.
                var to = Quaternion.Inverse(transform.rotation) * (watched.gameplayCamera.transform.position - ai.eye.position);
                yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                pitch = Mathf.Atan2(-to.y, Mathf.Sqrt(to.x * to.x + to.z * to.z)) * Mathf.Rad2Deg;
            }
            _lookYaw = Ease(_lookYaw, yaw, FastEaseRate, dt);
            _lookPitch = Ease(_lookPitch, pitch, FastEaseRate, dt);
        }

        private void ApplyPose()
        {
            for (int j = 0; j < joints.Length; j++)
            {
                if (joints[j] != null) joints[j].localRotation = Quaternion.Euler(_pose.X[j], _pose.Y[j], _pose.Z[j]);
            }
            var eyeScale = Vector3.one * _pose.EyeScale;
            if (joints[(int)Joint.EyeL] != null) joints[(int)Joint.EyeL].localScale = eyeScale;
            if (joints[(int)Joint.EyeR] != null) joints[(int)Joint.EyeR].localScale = eyeScale;
            var hips = joints[(int)Joint.Hips];
            if (hips != null) hips.localPosition = _hipsRest + Vector3.down * _pose.HipsDrop;
            poseRoot.localPosition = _rootRestPosition + Vector3.up * _pose.RootLift;
            poseRoot.localRotation = _rootRestRotation * Quaternion.Euler(_pose.RootPitch, 0f, 0f);
        }

        /// <summary>
        /// The blobs are made on first use and reused, and they are root objects so they fly free
        /// of him once thrown.
        /// </summary>
        private void ThrowBlobs(float now)
        {
            if (TimAssets.BlobMesh == null || now < _nextBlobAt) return;
            _nextBlobAt = now + BlobInterval;
            if (_blobs == null)
            {
                _blobs = new GameObject[BlobCount];
                _blobVelocities = new Vector3[BlobCount];
                _blobAges = new float[BlobCount];
                for (int b = 0; b < BlobCount; b++)
                {
                    _blobs[b] = new GameObject("TimBlob");
                    _blobs[b].AddComponent<MeshFilter>().sharedMesh = TimAssets.BlobMesh;
                    _blobs[b].AddComponent<MeshRenderer>().sharedMaterial = TimAssets.BodyMaterial;
                    _blobs[b].SetActive(false);
                }
            }
            var blob = _blobs[_nextBlob];
            var spread = new Vector3(Random.Range(-BlobSpread, BlobSpread), Random.Range(-BlobSpread, BlobSpread), Random.Range(-BlobSpread, BlobSpread));
            blob.transform.position = mouth.position;
            _blobVelocities[_nextBlob] = transform.forward * BlobSpeed + spread;
            _blobAges[_nextBlob] = 0f;
            blob.SetActive(true);
            _nextBlob = (_nextBlob + 1) % BlobCount;
        }

        private void MoveBlobs(float dt)
        {
            if (_blobs == null) return;
            for (int b = 0; b < BlobCount; b++)
            {
                if (!_blobs[b].activeSelf) continue;
                _blobAges[b] += dt;
                if (_blobAges[b] >= BlobLifetime)
                {
                    _blobs[b].SetActive(false);
                    continue;
                }
                _blobVelocities[b] += Vector3.down * (Gravity * dt);
                _blobs[b].transform.position += _blobVelocities[b] * dt;
            }
        }

        /// <summary>The blobs are not his children, so they would outlive him otherwise.</summary>
        private void OnDestroy()
        {
            if (_blobs == null) return;
            foreach (var blob in _blobs) Destroy(blob);
        }

        private static float Ease(float current, float target, float rate, float dt)
        {
            return current + (target - current) * (1f - Mathf.Exp(-rate * dt));
        }
    }
}

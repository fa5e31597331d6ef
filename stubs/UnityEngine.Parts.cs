// Stand-in for the Unity engine's built-in components and assets (audio, navigation, meshes, textures,
// materials, renderers, colliders, physics queries): only the members EvilTim, its example and its tests
// call, written from those callers. Nothing is drawn, heard or collided with: each keeps what is set on it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Camera : Behaviour { }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class CapsuleCollider : Collider
    {
        public int direction;
        public float radius;
        public float height;
        public Vector3 center;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size;
        public Vector3 center;
    }

    public class AnimationCurve
    {
        public float timeStart;
        public float timeEnd;
        public float value;

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new AnimationCurve { timeStart = timeStart, timeEnd = timeEnd, value = value };
    }

    public static class LayerMask
    {
        /// <summary>
        /// The stand-in world defines no layer names, so every lookup misses (-1).
        /// </summary>
        public static int NameToLayer(string layerName) => -1;
    }

    public static class Physics
    {
        /// <summary>
        /// The stand-in world has no colliders that block a line, so every line is clear.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices;
        public Vector3[] normals;
        public Vector2[] uv;
        public int[] triangles;

        /// <summary>
        /// Nothing in the stand-in world reads bounds, so there is nothing to recalculate.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public class Texture : Object
    {
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        public int width;
        public int height;
        public byte[] pixelData;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }

        public void SetPixelData(byte[] data, int mipLevel) { pixelData = (byte[])data.Clone(); }

        /// <summary>
        /// Nothing is uploaded to a GPU in the stand-in world.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Every shader name is found, since the stand-in world draws nothing.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }

        public void SetTexture(string property, Texture texture) { _textures[property] = texture; }
        public void SetColor(string property, Color color) { _colors[property] = color; }
        public void SetFloat(string property, float value) { _floats[property] = value; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class AudioClip : Object
    {
        public int samples;
        public int channels;
        public int frequency;
        private float[] _data;

        /// <summary>
        /// Seconds, from the frames per channel.
        /// </summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    /// <summary>
    /// Plays nothing aloud: a source counts as playing until its clip's length has passed.
    /// </summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        [NonSerialized] private float _playingUntil = float.NegativeInfinity;

        /// <summary>
        /// The stand-in's own (not engine API): tells a listener such as the example which clip
        /// starts on which source, since nothing here can be heard.
        /// </summary>
        public static event Action<AudioSource, AudioClip> Started;

        public bool isPlaying => Time.time < _playingUntil;

        public void Play()
        {
            if (clip == null) return;
            _playingUntil = Time.time + clip.length;
            Started?.Invoke(this, clip);
        }

        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f)
        {
            if (oneShot == null) return;
            _playingUntil = Math.Max(_playingUntil, Time.time + oneShot.length);
            Started?.Invoke(this, oneShot);
        }

        public void Stop() { _playingUntil = float.NegativeInfinity; }
    }
}

namespace UnityEngine.AI
{
    /// <summary>
    /// There is no NavMesh: an agent walks straight towards its destination at its speed, facing
    /// where it walks, and is always on the mesh while enabled.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public float acceleration = 8f;
        public float angularSpeed = 120f;
        public float radius = 0.5f;
        public float height = 2f;
        public float baseOffset;
        public float stoppingDistance;
        public bool autoBraking = true;
        [NonSerialized] private Vector3 _destination;
        [NonSerialized] private bool _hasPath;

        public Vector3 destination { get => _destination; set => SetDestination(value); }
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;
        public bool pathPending => false;

        /// <summary>
        /// 0 once he has arrived (or was never sent anywhere), as with a finished path.
        /// </summary>
        public float remainingDistance => _hasPath ? Vector3.Distance(transform.position, _destination) : 0f;

        public bool SetDestination(Vector3 target)
        {
            _destination = target;
            _hasPath = true;
            return true;
        }

        internal void Walk(float deltaTime)
        {
            if (!_hasPath || deltaTime <= 0f) return;
            Vector3 from = transform.position;
            Vector3 to = Vector3.MoveTowards(from, _destination, speed * deltaTime);
            transform.position = to;
            if (to == _destination) _hasPath = false;
            Vector3 step = to - from;
            step.y = 0f;
            if (step.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(step);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }

    public class AudioMixer : Object
    {
        public List<AudioMixerGroup> groups = new List<AudioMixerGroup>();

        /// <summary>
        /// The groups whose name holds the path, as a host that builds a mixer sets them up.
        /// </summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            groups.FindAll(g => g.name != null && g.name.Contains(subPath)).ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

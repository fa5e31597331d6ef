/*
 * Loads the mod's embedded model, texture and voice clips, then builds its settings and registers
 * its content. Awake runs the steps in a fixed order: asset parsing, then config, then netcode
 * initialisers, then content registration. Asset parsing only reads bytes into memory. The Unity
 * texture, materials and audio clips are created later, once, by EnsureRuntime. GetClip triggers
 * EnsureRuntime on first use, and config strings are turned into clip indices through
 * ResolveClips.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace EvilTim
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("evaisa.lethallib")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "EvilTim";
        public const string Name = "Evil Tim";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;
        internal static TimConfig Cfg;

        /// <summary>
        /// TimAssets.LoadEmbedded must run before the TimConfig constructor, because that
        /// constructor copies TimAssets.ClipNames into the setting descriptions. Any exception
        /// stops the remaining steps, so a missing model leaves Cfg null and nothing is registered.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            try
            {
                TimAssets.LoadEmbedded();
                Cfg = new TimConfig(Config);
                InitNetcodeRpcs();
                TimContent.Register();
                Log.LogInfo($"Evil Tim {Version} loaded: {TimAssets.ClipCount} voice clips, indoor rarity {Cfg.IndoorRarity.Value}, outdoor rarity {Cfg.OutdoorRarity.Value}.");
            }
            catch (Exception e)
            {
                Log.LogError($"Evil Tim failed to load and is disabled: {e}");
            }
        }

        /// <summary>
        /// Calls each non-public method marked with RuntimeInitializeOnLoadMethodAttribute, type by
        /// type. Setup code attached to that attribute therefore runs while the plugin loads. It
        /// does this by reflection, passing no target and no arguments.
        /// </summary>
        private static void InitNetcodeRpcs()
        {
            Type[] types;
            try { types = Assembly.GetExecutingAssembly().GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }

            foreach (Type t in types)
            {
                if (t == null) continue;
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic))
                {
                    if (m.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length == 0) continue;
                    m.Invoke(null, null);
                }
            }
        }
    }

    /// <summary>
    /// Holds all parsed asset data in static fields. The CPU-side data (Parts, ClipNames, raw
    /// pixels, decoded WAVs) is filled by LoadEmbedded. The GPU and audio objects stay null until
    /// EnsureRuntime runs.
    /// </summary>
    internal static class TimAssets
    {
        public static Mesh BlobMesh;
        public static Mesh DotMesh;
        public static AudioClip SilentClip { get; private set; }
        public static Material BodyMaterial { get { return _bodyMaterial; } }
        public static Material DotMaterial { get { return _dotMaterial; } }
        public static int ClipCount { get { return Wavs.Count; } }

        /// <summary>
        /// One mesh part from tim.bin, holding its name, the signed 16-bit Parent value and the
        /// pivot exactly as stored in the file.
        /// </summary>
        public sealed class PartData
        {
            public string Name;
            public int Parent;
            public Vector3 Pivot;
            public Mesh Mesh;
        }

        public static readonly List<PartData> Parts = new List<PartData>();
        /// <summary>
        /// Sorted clip names. A name's index in this array is the clip id that ResolveClips returns
        /// and that GetClip and ClipLength accept.
        /// </summary>
        public static string[] ClipNames = new string[0];

        private static readonly List<WavData> Wavs = new List<WavData>();
        private static AudioClip[] _clips;
        /// <summary>
        /// Raw RGBA32 pixel rows without the 4-byte size header. They are kept until EnsureRuntime
        /// uploads them into _texture.
        /// </summary>
        private static byte[] _texBytes;
        private static int _texW;
        private static int _texH;
        private static Texture2D _texture;
        private static Material _bodyMaterial;
        private static Material _dotMaterial;
        /// <summary>
        /// Set at the start of EnsureRuntime, so creation is attempted at most once, even if some
        /// steps fail.
        /// </summary>
        private static bool _runtimeReady;

        public static void LoadEmbedded()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] names = asm.GetManifestResourceNames();
            // Ordinal sorting makes the processing order fixed. If several resources match the
            // same suffix, the last one wins for the texture, while models append parts for every
            // match.
            Array.Sort(names, StringComparer.Ordinal);

            foreach (string name in names)
            {
                if (name.EndsWith("tim.bin", StringComparison.OrdinalIgnoreCase))
                {
                    ParseModel(ReadAll(asm, name));
                }
                else if (name.EndsWith("tim_tex.bin", StringComparison.OrdinalIgnoreCase))
                {
                    ParseTexture(ReadAll(asm, name));
                }
                else if (name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                {
                    // Resource names are dot-separated, so the clip name is the segment before
                    // ".wav", lowercased. For example, "EvilTim.Sounds.Barf.wav" becomes "barf".
                    string withoutExtension = name.Substring(0, name.Length - 4);
                    int dot = withoutExtension.LastIndexOf('.');
                    string clip = (dot >= 0 ? withoutExtension.Substring(dot + 1) : withoutExtension).ToLowerInvariant();
                    // A broken WAV is logged and skipped. A broken model or texture throws out of
                    // LoadEmbedded and disables the plugin.
                    try
                    {
                        WavData data = WavData.Parse(ReadAll(asm, name));
                        data.Name = clip;
                        Wavs.Add(data);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError($"Could not read voice clip '{clip}': {e.Message}");
                    }
                }
            }

            // Sorting after loading makes clip indices depend only on the clip names, not on the
            // resource order.
            Wavs.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            ClipNames = new string[Wavs.Count];
            for (int i = 0; i < Wavs.Count; i++) ClipNames[i] = Wavs[i].Name;

            if (Parts.Count == 0) throw new InvalidOperationException("embedded model tim.bin is missing");
            if (_texBytes == null) throw new InvalidOperationException("embedded texture tim_tex.bin is missing");
        }

        private static byte[] ReadAll(Assembly asm, string name)
        {
            using (System.IO.Stream s = asm.GetManifestResourceStream(name))
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads the binary model with BinaryReader's little-endian layout: a 4-byte magic, an
        /// ignored uint16, a uint16 part count, then the parts. Each part has a length-prefixed
        /// ASCII name, an int16 parent, a pivot of 3 floats, uint32 vertex and index counts, 8
        /// floats per vertex (position, normal, uv) and uint16 indices.
        /// </summary>
        private static void ParseModel(byte[] d)
        {
            using (System.IO.BinaryReader r = new System.IO.BinaryReader(new System.IO.MemoryStream(d)))
            {
                if (r.ReadByte() != 'E' || r.ReadByte() != 'T' || r.ReadByte() != 'I' || r.ReadByte() != 'M')
                    throw new System.IO.InvalidDataException("tim.bin: bad header");
                r.ReadUInt16();
                int parts = r.ReadUInt16();
                for (int i = 0; i < parts; i++)
                {
                    int nameLen = r.ReadByte();
                    string name = System.Text.Encoding.ASCII.GetString(r.ReadBytes(nameLen));
                    int parent = r.ReadInt16();
                    Vector3 pivot = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    int vertCount = (int)r.ReadUInt32();
                    int indexCount = (int)r.ReadUInt32();

                    var verts = new Vector3[vertCount];
                    var normals = new Vector3[vertCount];
                    var uvs = new Vector2[vertCount];
                    for (int v = 0; v < vertCount; v++)
                    {
                        verts[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        normals[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        uvs[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    }
                    var indices = new int[indexCount];
                    for (int t = 0; t < indexCount; t++) indices[t] = r.ReadUInt16();

                    Mesh mesh = new Mesh();
                    mesh.name = "EvilTim_" + name;
                    // HideAndDontSave keeps the meshes out of the hierarchy and stops Unity
                    // unloading them as unused assets.
                    mesh.hideFlags = HideFlags.HideAndDontSave;
                    mesh.vertices = verts;
                    mesh.normals = normals;
                    mesh.uv = uvs;
                    mesh.triangles = indices;
                    mesh.RecalculateBounds();

                    // Blob and Dot are also stored in their own fields, but they stay in Parts
                    // like every other part.
                    if (name == "Blob") BlobMesh = mesh;
                    else if (name == "Dot") DotMesh = mesh;

                    Parts.Add(new PartData { Name = name, Parent = parent, Pivot = pivot, Mesh = mesh });
                }
            }
        }

        /// <summary>
        /// The layout is a little-endian uint16 width and height, then 4 bytes per pixel. A 256x256
        /// texture must therefore be exactly 4 + 256*256*4 = 262148 bytes.
        /// </summary>
        private static void ParseTexture(byte[] d)
        {
            _texW = d[0] | (d[1] << 8);
            _texH = d[2] | (d[3] << 8);
            if (d.Length != 4 + _texW * _texH * 4) throw new System.IO.InvalidDataException("tim_tex.bin: size mismatch");
            _texBytes = new byte[d.Length - 4];
            Buffer.BlockCopy(d, 4, _texBytes, 0, _texBytes.Length);
        }

        /// <summary>
        /// Reads the duration from parsed data, so it works before EnsureRuntime. Ids outside the
        /// range give 0.
        /// </summary>
        public static float ClipLength(int index)
        {
            if (index < 0 || index >= Wavs.Count) return 0f;
            return Wavs[index].Length;
        }

        /// <summary>
        /// Returns null for an unknown id, or when creating the clips failed and _clips is still
        /// null.
        /// </summary>
        public static AudioClip GetClip(int index)
        {
            EnsureRuntime();
            if (_clips == null || index < 0 || index >= _clips.Length) return null;
            return _clips[index];
        }

        /// <summary>
        /// Turns a comma list into clip ids. It trims and lowercases each token and drops a ".mp3"
        /// or ".wav" ending. For example, " Barf.wav, nope" gives the id of "barf" and logs a
        /// warning for "nope". Duplicates are kept, and a null or empty list gives an empty array.
        /// </summary>
        public static int[] ResolveClips(string list, string settingName)
        {
            List<int> ids = new List<int>();
            if (!string.IsNullOrEmpty(list))
            {
                foreach (string requested in list.Split(','))
                {
                    string token = requested.Trim().ToLowerInvariant();
                    if (token.Length == 0) continue;
                    if (token.EndsWith(".mp3") || token.EndsWith(".wav")) token = token.Substring(0, token.Length - 4);
                    int found = Array.IndexOf(ClipNames, token);
                    if (found >= 0) ids.Add(found);
                    else
                    {
                        Plugin.Log.LogWarning($"Config '{settingName}': there is no clip named '{token}'. Available: {string.Join(", ", ClipNames)}");
                    }
                }
            }
            return ids.ToArray();
        }

        // Main-thread only. Creates the GPU texture, the two materials and one audio clip per voice line holding the
        // decoded sample data.
        public static void EnsureRuntime()
        {
            if (_runtimeReady) return;
            _runtimeReady = true;

            try
            {
                // The texture is created with mipmaps and sRGB sampling (linear false).
                // Apply(true, false) rebuilds the mip chain and keeps the pixels readable on the
                // CPU.
                _texture = new Texture2D(_texW, _texH, TextureFormat.RGBA32, true, false);
                _texture.name = "EvilTim_Atlas";
                _texture.hideFlags = HideFlags.HideAndDontSave;
                _texture.SetPixelData(_texBytes, 0);
                _texture.filterMode = FilterMode.Bilinear;
                _texture.wrapMode = TextureWrapMode.Clamp;
                _texture.Apply(true, false);

                Shader hdrpLit = FindShader("HDRP/Lit");
                if (hdrpLit != null)
                {
                    _bodyMaterial = new Material(hdrpLit);
                    _bodyMaterial.name = "EvilTim_Body";
                    _bodyMaterial.hideFlags = HideFlags.HideAndDontSave;
                    // The atlas is assigned under both the HDRP and the legacy texture property
                    // names. If the shader is missing, the materials stay null.
                    _bodyMaterial.SetTexture("_BaseColorMap", _texture);
                    _bodyMaterial.SetTexture("_MainTex", _texture);
                    _bodyMaterial.SetColor("_BaseColor", Color.white);
                    _bodyMaterial.SetFloat("_Smoothness", 0.12f);
                    _bodyMaterial.SetFloat("_Metallic", 0f);
                }
                else Plugin.Log.LogError("Could not find the HDRP/Lit shader; Evil Tim will be drawn without a material.");

                Shader hdrpUnlit = FindShader("HDRP/Unlit");
                if (hdrpUnlit != null)
                {
                    _dotMaterial = new Material(hdrpUnlit);
                    _dotMaterial.name = "EvilTim_RadarDot";
                    _dotMaterial.hideFlags = HideFlags.HideAndDontSave;
                    _dotMaterial.SetColor("_UnlitColor", new Color(0.85f, 0.05f, 0.05f));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Creating Evil Tim's materials failed: {e}");
            }

            // This block is separate from the material block, so audio is still built when
            // material creation fails, and the same holds the other way round.
            try
            {
                // 441 mono samples at 44100 Hz make 0.01 seconds of silence.
                SilentClip = AudioClip.Create("EvilTim_Silence", 441, 1, 44100, false);
                SilentClip.hideFlags = HideFlags.HideAndDontSave;
                SilentClip.SetData(new float[441], 0);

                _clips = new AudioClip[Wavs.Count];
                for (int i = 0; i < Wavs.Count; i++)
                {
                    WavData wav = Wavs[i];
                    // AudioClip.Create takes frames per channel. For example, 88200 interleaved
                    // stereo samples give 44100 frames, which is 1 second at 44100 Hz.
                    AudioClip clip = AudioClip.Create("EvilTim_" + wav.Name, wav.Samples.Length / wav.Channels, wav.Channels, wav.Rate, false);
                    clip.hideFlags = HideFlags.HideAndDontSave;
                    clip.SetData(wav.Samples, 0);
                    _clips[i] = clip;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Creating Evil Tim's audio clips failed: {e}");
            }

            // Runs last, after the clips exist.
            try { TimContent.AssignTypeAudio(); }
            catch (Exception e) { Plugin.Log.LogError($"Assigning Evil Tim's hurt sound failed: {e}"); }
        }

        /// <summary>
        /// Shader.Find can fail when a shader is not indexed by name. The fallback scans every
        /// loaded Renderer, so it is slower, and it finds only shaders already in use.
        /// </summary>
        private static Shader FindShader(string name)
        {
            Shader s = Shader.Find(name);
            if (s != null) return s;
            // Fall back to a shader that a loaded renderer already carries.
            Renderer[] renderers = Object.FindObjectsOfType<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                Material m = renderers[i].sharedMaterial;
                if (m != null && m.shader != null && m.shader.name == name) return m.shader;
            }
            return null;
        }
    }
}

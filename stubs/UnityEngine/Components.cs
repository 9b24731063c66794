// Stand-in for Unity's engine, written from this project's calls: camera, raycasts against box colliders,
// renderers, animator, materials, textures and audio. Nothing is drawn or heard; art is a blank placeholder.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;

        public float aspect => (float)Screen.width / Screen.height;

        public static Camera main
        {
            get
            {
                foreach (var go in Engine.Objects())
                {
                    if (go.tag != "MainCamera" || !go.activeInHierarchy) continue;
                    var cam = go.GetComponent<Camera>();
                    if (cam != null && cam.enabled) return cam;
                }
                return null;
            }
        }

        float TanHalf => Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 c = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float ndcX = c.x / (c.z * TanHalf * aspect);
            float ndcY = c.y / (c.z * TanHalf);
            return new Vector3((ndcX + 1f) * 0.5f * Screen.width, (ndcY + 1f) * 0.5f * Screen.height, c.z);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float ndcX = pos.x / Screen.width * 2f - 1f;
            float ndcY = pos.y / Screen.height * 2f - 1f;
            var local = new Vector3(ndcX * TanHalf * aspect, ndcY * TanHalf, 1f);
            Vector3 origin = transform.position + transform.rotation * (local * nearClipPlane);
            return new Ray(origin, transform.rotation * local);
        }
    }

    /// <summary>
    /// Carries only the collider here; Unity's RaycastHit also gives point, normal and distance.
    /// </summary>
    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) =>
            Raycast(ray, out hitInfo, maxDistance, DefaultRaycastLayers);

        /// <summary>
        /// Only enabled BoxColliders are tested, and every object counts as layer 0, so only bit 0
        /// of the mask matters; Unity tests every collider type against each object's own layer.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            float best = float.MaxValue;
            foreach (var go in Engine.Objects())
            {
                // every object is on the Default layer (0)
                if ((layerMask & 1) == 0 || !go.activeInHierarchy) continue;
                foreach (var c in go._components)
                {
                    if (!(c is BoxCollider box) || !box.enabled || box._destroyed) continue;
                    if (box.Intersect(ray, out float d) && d <= maxDistance && d < best)
                    {
                        best = d;
                        hitInfo = new RaycastHit { collider = box };
                    }
                }
            }
            return best < float.MaxValue;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // Slab test in the collider's own space; the ray's parameter stays the world distance.
        internal bool Intersect(Ray ray, out float distance)
        {
            distance = 0f;
            Vector3 o = transform.InverseTransformPoint(ray.origin);
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float tMin = float.MinValue, tMax = float.MaxValue;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-9f)
                {
                    if (os[i] < mins[i] || os[i] > maxs[i]) return false;
                    continue;
                }
                float t1 = (mins[i] - os[i]) / ds[i], t2 = (maxs[i] - os[i]) / ds[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tMin = Math.Max(tMin, t1);
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            if (tMin < 0f) return false;
            distance = tMin;
            return true;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) => _bools[name] = value;
        public bool GetBool(string name) => _bools.TryGetValue(name, out var v) && v;

        // A trigger is a bool that stays set until a state consumes it (none do here).
        public void SetTrigger(string name) => _bools[name] = true;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
            return id;
        }

        /// <summary>
        /// Returns a shader for any name; Unity returns null when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            name = shader?.name ?? "";
        }

        public Material(Material source)
        {
            if (source == null) return;
            name = source.name;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }

        /// <summary>
        /// True only for properties already set on this material; in Unity any property its shader
        /// defines counts.
        /// </summary>
        public bool HasProperty(int nameID) => _colors.ContainsKey(nameID) || _floats.ContainsKey(nameID);
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out var c) ? c : default;
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out var f) ? f : 0f;
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public bool isReadable { get; protected set; } = true;
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;

        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _pixels = new Color[width * height];
        }

        public Color GetPixel(int x, int y) =>
            _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();

        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color top = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }

        /// <summary>
        /// Does nothing here; Unity uploads the pixel changes to the GPU.
        /// </summary>
        public void Apply()
        {
        }
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    }

    /// <summary>Plays nothing aloud: keeps the clip clock and a record of what was played.</summary>
    public class AudioSource : Behaviour
    {
        internal static readonly List<AudioSource> _all = new List<AudioSource>();

        public AudioClip clip;
        public bool loop;
        /// <summary>
        /// Nothing plays on awake in this stub whatever this flag says; Unity starts the clip on
        /// Awake when it is true.
        /// </summary>
        public bool playOnAwake = true;
        public float spatialBlend;

        /// <summary>Every clip started here, by Play or PlayOneShot, in order.</summary>
        public readonly List<AudioClip> played = new List<AudioClip>();

        public bool isPlaying { get; private set; }
        public float time { get; private set; }

        public AudioSource() { _all.Add(this); }

        public void Play()
        {
            if (clip == null) return;
            time = 0f;
            isPlaying = true;
            played.Add(clip);
        }

        public void Stop()
        {
            isPlaying = false;
            time = 0f;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        /// <summary>
        /// volumeScale is ignored here; Unity scales the shot's volume by it.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null) played.Add(clip);
        }

        internal void Advance(float dt)
        {
            if (!isPlaying || clip == null) return;
            time += dt;
            if (time < clip.length) return;
            if (loop && clip.length > 0f) time %= clip.length;
            else Stop();
        }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>A mixer with exposed float parameters; the host's part exposes them.</summary>
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> _exposed = new Dictionary<string, float>();

        public void ExposeParameter(string name, float value) => _exposed[name] = value;

        public bool GetFloat(string name, out float value) => _exposed.TryGetValue(name, out value);

        public bool SetFloat(string name, float value)
        {
            if (!_exposed.ContainsKey(name)) return false;
            _exposed[name] = value;
            return true;
        }
    }
}

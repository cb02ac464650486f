/*
 * Stand-in for the Unity engine (UnityEngine and its Networking, AddressableAssets and UI parts, and TMPro): not
 * Unity. GameObjects with components and a transform hierarchy, prefabs and scene objects, MonoBehaviour messages
 * found by name, and Engine.Step/Engine.Restart, which the host's part calls. No rendering, physics or sound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        /// <summary>
        /// When a parent is given and worldPositionStays is left at its default of true, the clone
        /// takes the original's world position. Unity's two-argument Instantiate(original, parent)
        /// instead keeps the original's local position under the new parent.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent = null, bool worldPositionStays = true)
        {
            var clone = GameObject.Clone(original, parent, parent && parent.gameObject.isPrefab);
            if (parent && worldPositionStays) clone.transform.position = original.transform.position;
            clone.name += "(Clone)";
            clone.Activate();
            return clone;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = GameObject.Clone(original, null, false);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone.name += "(Clone)";
            clone.Activate();
            return clone;
        }

        /// <summary>
        /// Destruction happens at once, unlike Unity, which defers Destroy until the end of the
        /// current frame. Here the object tests false, leaves the scene list, and non-prefab
        /// components get OnDestroy, all within this call.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in go.components.ToArray()) Destroy(component);
                go.transform.parent = null;
                GameObject.scene.Remove(go);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                if (!component.gameObject.isPrefab) component.Send("OnDestroy");
            }
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        /// <summary>
        /// Every scene object is searched, inactive ones included. Unity's FindObjectsOfType leaves
        /// out components on inactive objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => GameObject.scene.SelectMany(go => go.GetComponents<T>()).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> scene = [];
        internal static uint lastId;
        internal readonly List<Component> components = [];
        internal readonly bool isPrefab;
        internal readonly uint id = ++lastId;
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object") : this(name, false) { }

        internal GameObject(string name, bool isPrefab)
        {
            this.name = name;
            this.isPrefab = isPrefab;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            if (!isPrefab) scene.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here, so no Awake, OnEnable or OnDisable runs. Unity sends these
        /// messages when an object becomes active or inactive.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (!isPrefab && activeInHierarchy) component.Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeSelf) return [];
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInParent<T>() =>
            GetComponent<T>() is { } found ? found : transform.parent ? transform.parent.gameObject.GetComponentInParent<T>() : default;

        internal static GameObject Clone(GameObject original, Transform parent, bool isPrefab)
        {
            var clone = new GameObject(original.name, isPrefab)
            {
                layer = original.layer,
                activeSelf = original.activeSelf
            };
            clone.transform.parent = parent;
            clone.transform.localPosition = original.transform.localPosition;
            clone.transform.localRotation = original.transform.localRotation;
            clone.transform.localScale = original.transform.localScale;
            foreach (var component in original.components.Where(c => c is not Transform))
            {
                clone.components.Add(component.CloneFor(clone));
            }
            foreach (var child in original.transform.children.ToArray())
            {
                Clone(child.gameObject, clone.transform, isPrefab);
            }
            return clone;
        }

        internal void Activate()
        {
            if (isPrefab) return;
            foreach (var component in GetComponentsInChildren<Component>()) component.Wake();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal Component CloneFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            if (copy is MonoBehaviour behaviour) behaviour.started = false;
            return copy;
        }

        internal virtual void Wake() { }

        /// <summary>Runs a MonoBehaviour message found by name, as the engine does.</summary>
        internal void Send(string message)
        {
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        internal override void Wake()
        {
            Send("Awake");
            if (enabled) Send("OnEnable");
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = [];
        private Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
            }
        }

        /// <summary>
        /// Only positions are added up the parent chain: parent rotation and scale are ignored.
        /// Unity composes the parent's rotation and scale into a child's world position.
        /// </summary>
        public Vector3 position
        {
            get => parent ? parent.position + localPosition : localPosition;
            set => localPosition = parent ? value - parent.position : value;
        }

        /// <summary>
        /// Only the local rotation is read and written. Unity's rotation is the world rotation,
        /// composed with every parent's rotation.
        /// </summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }

        public Transform Find(string path)
        {
            var found = this;
            foreach (var part in path.Split('/'))
            {
                found = found.children.FirstOrDefault(child => child.name == part);
                if (!found) return null;
            }
            return found;
        }
    }

    /// <summary>The host's part drives the stand-in through these two calls.</summary>
    public static class Engine
    {
        /// <summary>Advances time by Time.fixedDeltaTime: Start, FixedUpdate, then Update on every scene behaviour.</summary>
        public static void Step()
        {
            Time.time += Time.fixedDeltaTime;
            var behaviours = GameObject.scene.SelectMany(go => go.components.OfType<MonoBehaviour>()).ToArray();
            foreach (var message in new[] { "Start", "FixedUpdate", "Update" })
            {
                foreach (var behaviour in behaviours.Where(b => b && b.enabled && b.gameObject.activeInHierarchy))
                {
                    if (message != "Start") behaviour.Send(message);
                    else if (!behaviour.started && (behaviour.started = true)) behaviour.Send(message);
                }
            }
        }

        /// <summary>Starts the game afresh: no scene objects, hooks, registrations or loaded assets are left.</summary>
        public static void Restart()
        {
            foreach (var go in GameObject.scene.ToArray()) Object.Destroy(go);
            Time.time = 0f;
            AddressableAssets.Addressables.cache.Clear();
            Networking.NetworkIdentity.localPeer = 0;
            On.RoR2.EquipmentSlot.PerformEquipmentAction = null;
            On.RoR2.EquipmentSlot.UpdateTargets = null;
            On.RoR2.MusicController.RecalculateHealth = null;
            RoR2.GlobalEventManager.onServerDamageDealt = null;
            RoR2.DotController.dotDefs.Clear();
            R2API.ItemAPI.EquipmentDefinitions.Clear();
            R2API.LanguageAPI.strings.Clear();
            R2API.Networking.NetworkingAPI.messageTypes.Clear();
        }
    }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
        public static float time;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 back => new(0f, 0f, -1f);
        public static Vector3 forward => new(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        /// <summary>Degrees between two directions; 0 when either is zero.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            var lengths = from.magnitude * to.magnitude;
            if (lengths < 1e-6f) return 0f;
            var cos = (from.x * to.x + from.y * to.y + from.z * to.z) / lengths;
            return (float)(Math.Acos(Math.Max(-1f, Math.Min(1f, cos))) * 180.0 / Math.PI);
        }

        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public static Color yellow => new(1f, 0.92f, 0.016f);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp01(float t) => Math.Max(0f, Math.Min(1f, t));
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public static class Random
    {
        private static readonly System.Random Source = new();
        public static float value => (float)Source.NextDouble();

        public static Vector3 onUnitSphere
        {
            get
            {
                var v = new Vector3(value * 2f - 1f, value * 2f - 1f, value * 2f - 1f);
                return v.magnitude > 1e-3f ? v * (1f / v.magnitude) : Vector3.up;
            }
        }

        /// <summary>
        /// Each of x, y and z comes from a separate onUnitSphere draw, and w is fixed at 0. Unity's
        /// Random.rotation returns a uniformly random unit rotation.
        /// </summary>
        public static Quaternion rotation => new(onUnitSphere.x, onUnitSphere.y, onUnitSphere.z, 0f);
    }

    public enum Space { World, Self }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class AnimationCurve
    {
        /// <summary>
        /// All four arguments are ignored and an empty curve is returned. Unity builds a curve with
        /// keys at the two given points.
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new();
    }

    public class Sprite : Object { }

    public class Shader : Object
    {
        /// <summary>
        /// Always true here. In Unity, this depends on whether the shader can run on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;
    }

    public class Material : Object
    {
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) : this(source.shader) { name = source.name; }

        /// <summary>Rendering is not rebuilt: nothing reads a material's colours.</summary>
        public void SetColor(string propertyName, Color color) { }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public Material[] sharedMaterials => [sharedMaterial];
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Color color;
        public Sprite sprite;
    }

    public class LineRenderer : Renderer
    {
        public Color startColor, endColor;
        public float startWidth, endWidth;
    }

    public class Light : Behaviour
    {
        public Color color;
        public float intensity = 1f, colorTemperature;
    }

    /// <summary>
    /// Reads the placeholder bundle: one asset a line, "path[:Component+Component]|child/path[:Component]|...";
    /// lines starting with # are comments. An asset asked for as a GameObject is a prefab with those children and
    /// components; any other is a blank asset of the asked type. An asset not listed is missing.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string> _assets;
        private readonly Dictionary<string, Object> _loaded = [];

        private AssetBundle(Dictionary<string, string> assets) { _assets = assets; }

        public static AssetBundle LoadFromMemory(byte[] binary) => new(Parse(new StreamReader(new MemoryStream(binary)).ReadToEnd()));

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!_loaded.TryGetValue(name, out var asset) && _assets.TryGetValue(name, out var spec))
            {
                _loaded[name] = asset = Build(typeof(T), name, spec);
            }
            return asset as T;
        }

        internal static Dictionary<string, string> Parse(string text) => text.Split('\n')
            .Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("#"))
            .ToDictionary(line => line.Split('|', ':')[0], line => line);

        internal static Object Build(Type type, string path, string spec)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            if (type != typeof(GameObject))
            {
                var asset = (Object)Activator.CreateInstance(type, true);
                asset.name = name;
                return asset;
            }
            var root = new GameObject(name, true);
            var parts = spec.Split('|');
            foreach (var part in parts)
            {
                var pieces = part.Split(':');
                var node = root.transform;
                foreach (var childName in part == parts[0] ? new string[0] : pieces[0].Split('/'))
                {
                    var child = node.Find(childName);
                    if (!child)
                    {
                        child = new GameObject(childName, true).transform;
                        child.parent = node;
                    }
                    node = child;
                }
                foreach (var componentName in pieces.Length > 1 ? pieces[1].Split('+') : [])
                {
                    var component = node.gameObject.AddComponent(typeof(Object).Assembly.GetTypes().Single(t => t.Name == componentName));
                    if (component is Renderer renderer) renderer.sharedMaterial = new Material((Shader)null) { name = node.name };
                }
            }
            return root;
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>
        /// Fixed at true. In Unity networking, this is true only while a server is running.
        /// </summary>
        public static bool active => true;
    }

    public struct NetworkInstanceId
    {
        public uint Value;
        public NetworkInstanceId(uint value) { Value = value; }
    }

    /// <summary>Which peer owns the object; the stand-in runs every peer in one process, the host being peer 0.</summary>
    public class NetworkIdentity : Component
    {
        /// <summary>The peer whose code is running now.</summary>
        public static int localPeer;
        public int ownerPeer;

        public static bool HasEffectiveAuthority(GameObject gameObject) =>
            (gameObject.GetComponent<NetworkIdentity>() is { } identity ? identity.ownerPeer : 0) == localPeer;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId => new(gameObject.id);
        public bool hasEffectiveAuthority => NetworkIdentity.HasEffectiveAuthority(gameObject);
    }

    public class NetworkWriter
    {
        internal readonly MemoryStream stream = new();
        private readonly BinaryWriter _writer;
        public NetworkWriter() { _writer = new BinaryWriter(stream); }
        public void Write(bool value) => _writer.Write(value);
        public void Write(Vector3 value) { _writer.Write(value.x); _writer.Write(value.y); _writer.Write(value.z); }
        public void Write(NetworkInstanceId value) => _writer.Write(value.Value);
    }

    public class NetworkReader
    {
        private readonly BinaryReader _reader;
        public NetworkReader(byte[] buffer) { _reader = new BinaryReader(new MemoryStream(buffer)); }
        public bool ReadBoolean() => _reader.ReadBoolean();
        public Vector3 ReadVector3() => new(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new(_reader.ReadUInt32());
    }
}

namespace UnityEngine.AddressableAssets
{
    public class AssetReferenceT<T>
    {
        public string AssetGUID;
        public AssetReferenceT(string guid) { AssetGUID = guid; }
    }

    public struct AsyncOperationHandle<T>
    {
        public T Result;
        public T WaitForCompletion() => Result;
    }

    /// <summary>Builds the game assets the mod loads by key, with what the mod looks up in them.</summary>
    public static class Addressables
    {
        internal static readonly Dictionary<string, Object> cache = [];
        private static readonly Dictionary<string, string> GameAssets = AssetBundle.Parse(string.Join("\n",
            "RoR2/Base/Shaders/HGStandard.shader",
            "RoR2/Base/RoboBallBoss/RoboBallBossDelayKnockupEffect.prefab:EffectComponent|Point light:Light|Ring:MeshRenderer|3DDebris:MeshRenderer",
            "RoR2/Base/Captain/CaptainAirstrikeGhost1.prefab|Expander/AreaIndicatorCenter/Rings:ParticleSystemRenderer|Expander/Sphere, Inner Expanding:MeshRenderer+ObjectScaleCurve|AirstrikeOrientation/FallingProjectile:ObjectTransformCurve|AirstrikeOrientation/FallingProjectile/Core:MeshRenderer|AirstrikeOrientation/FallingProjectile/Core/Soft Glow:MeshRenderer",
            "RoR2/Base/Captain/CaptainAirstrikeProjectile1.prefab:ProjectileController+ProjectileDamage+ProjectileImpactExplosion",
            "RoR2/Base/Captain/CaptainAirstrikeCrosshair.prefab|Center (1):Image",
            "RoR2/Base/Grandparent/GrandParentSunSpawn.prefab:EffectComponent|Point Light:Light+LightIntensityCurve|Particles/Core:MeshRenderer|Particles/Glow:MeshRenderer|Particles/Goo, Drip:ParticleSystemRenderer|Particles/Trails:ParticleSystemRenderer",
            "RoR2/Base/Common/VFX/ExplosionVFX.prefab|Core:MeshRenderer|Soft Glow:MeshRenderer",
            "RoR2/Base/Loader/LoaderGroundSlam.prefab:EffectComponent|0:MeshRenderer|1:MeshRenderer|2:MeshRenderer|3:MeshRenderer|4:MeshRenderer|5:MeshRenderer|6:MeshRenderer|7:MeshRenderer|8:MeshRenderer",
            "RoR2/Base/Loader/OmniImpactVFXLoaderLightning.prefab:EffectComponent",
            "RoR2/Base/Loader/LoaderLightningOrbEffect.prefab:EffectComponent+OrbEffect|Bezier:LineRenderer",
            "RoR2/Base/moon/MoonExitArenaOrbEffect.prefab:EffectComponent",
            "Prefabs/LightningIndicator|TextMeshPro:TextMeshPro|Holder/Brackets:SpriteRenderer|Holder/Center:SpriteRenderer"));

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) => new() { Result = (T)(object)Load(typeof(T), (string)key) };

        internal static Object Load(Type type, string key)
        {
            if (!cache.TryGetValue(key, out var asset) && GameAssets.TryGetValue(key, out var spec))
            {
                cache[key] = asset = AssetBundle.Build(type, key, spec);
            }
            return asset;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
    }
}

namespace TMPro
{
    public class TextMeshPro : UnityEngine.Behaviour
    {
        public UnityEngine.Color color;
    }
}

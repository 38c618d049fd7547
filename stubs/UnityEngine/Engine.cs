// Stand-in for Unity's player loop and runtime services: the scene's objects, Awake/Start/Update/LateUpdate,
// coroutines, Invoke, Time, Debug, Application, Screen, SystemInfo, ScreenCapture, Physics, LayerMask.
// Plain: one call runs one frame; no rendering or physics simulation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> _roots = new List<GameObject>();
        private static readonly HashSet<GameObject> _assets = new HashSet<GameObject>();
        private static readonly List<Behaviour> _live = new List<Behaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<(float at, float repeat, MonoBehaviour owner, string method, Action action)> _timers = new List<(float, float, MonoBehaviour, string, Action)>();
        private static readonly List<Object> _toDestroy = new List<Object>();

        /// <summary>Marks a GameObject as a project asset (a prefab): not in the scene, never woken.</summary>
        public static void MarkAsset(GameObject go) { _assets.Add(go); _roots.Remove(go); }
        internal static bool IsAssetRoot(GameObject go) => _assets.Contains(go);
        internal static void Register(GameObject go) { if (go.transform._parent == null) _roots.Add(go); }
        internal static void Register(GameObject go, bool root) { if (root && !_roots.Contains(go)) _roots.Add(go); }
        internal static void Root(GameObject go) { if (!_assets.Contains(go) && !_roots.Contains(go)) _roots.Add(go); }
        internal static void Unroot(GameObject go) => _roots.Remove(go);
        internal static IEnumerable<GameObject> Roots() => _roots.Where(g => !g._destroyed).ToList();
        internal static IEnumerable<GameObject> AllGameObjects() => Roots().SelectMany(r => r.Walk(true)).ToList();

        internal static List<T> Find<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (var root in Roots())
            {
                if (!includeInactive && !root.activeInHierarchy) continue;
                foreach (var g in root.Walk(includeInactive))
                {
                    if (g._pendingDestroy) continue;
                    if (g is T gt) list.Add(gt);
                    foreach (var c in g._components)
                        if (!c._destroyed && c is T t && (includeInactive || !(c is Behaviour b) || b.enabled)) list.Add(t);
                }
            }
            return list;
        }
        internal static List<T> FindAll<T>() where T : Object
        {
            var list = Find<T>(true);
            foreach (var a in _assets.ToList())
                foreach (var g in a.Walk(true))
                {
                    if (g is T gt) list.Add(gt);
                    foreach (var c in g._components) if (!c._destroyed && c is T t) list.Add(t);
                }
            return list;
        }

        internal static void Wake(Component c)
        {
            if (!(c is Behaviour b) || b._awoken || c._destroyed) return;
            b._awoken = true;
            _live.Add(b);
            Call(c, "Awake", null);
            if (b.enabled && !c._destroyed && c.gameObject.activeInHierarchy) Call(c, "OnEnable", null);
        }
        internal static void Activate(GameObject go)
        {
            foreach (var g in go.Walk(false).ToList())
                foreach (var c in g._components.ToList())
                {
                    if (c is Behaviour b && !b._awoken) Wake(c);
                    else if (c is Behaviour e && e.enabled) Call(c, "OnEnable", null);
                }
        }
        internal static void Deactivate(GameObject go)
        {
            foreach (var g in go.Walk(true).ToList())
                foreach (var c in g._components.ToList())
                    if (c is Behaviour b && b._awoken && b.enabled) Call(c, "OnDisable", null);
        }

        internal static void DestroyAtEndOfFrame(Object o) => _toDestroy.Add(o);
        internal static void DestroyNow(Object o)
        {
            if (o._destroyed) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform._children.ToList()) DestroyNow(child.gameObject);
                bool active = go.activeInHierarchy;
                foreach (var c in go._components.ToList()) Kill(c, active);
                var p = go.transform._parent;
                if (p != null) p._children.Remove(go.transform);
                _roots.Remove(go);
                _assets.Remove(go);
                go._destroyed = true;
            }
            else if (o is Component c)
            {
                if (c is Transform) return;
                Kill(c, c.gameObject != null && c.gameObject.activeInHierarchy);
                c.gameObject?._components.Remove(c);
            }
            else o._destroyed = true;
        }
        private static void Kill(Component c, bool active)
        {
            if (c._destroyed) return;
            if (c is Behaviour b && b._awoken)
            {
                if (active && b.enabled) Call(c, "OnDisable", null);
                Call(c, "OnDestroy", null);
                _live.Remove(b);
            }
            if (c is MonoBehaviour mb) { StopAllCoroutines(mb); CancelInvoke(mb, null); }
            c._destroyed = true;
        }

        private static readonly Dictionary<(Type, string, int), MethodInfo> _methods = new Dictionary<(Type, string, int), MethodInfo>();
        private static MethodInfo Method(Type type, string name, int args)
        {
            if (_methods.TryGetValue((type, name, args), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args);
            return _methods[(type, name, args)] = m;
        }
        /// <summary>Calls a Unity message on a component (Awake, Update...), if it has one.</summary>
        public static object Call(object target, string name, object arg)
        {
            var m = arg != null ? Method(target.GetType(), name, 1) ?? Method(target.GetType(), name, 0) : Method(target.GetType(), name, 0);
            if (m == null) return null;
            try { return m.Invoke(target, m.GetParameters().Length == 1 ? new[] { arg } : null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        internal static void Later(float at, Action action) => _timers.Add((at, -1f, null, null, action));
        internal static void Invoke(MonoBehaviour mb, string method, float time, float repeat) => _timers.Add((Time.time + time, repeat, mb, method, null));
        internal static void CancelInvoke(MonoBehaviour mb, string method) => _timers.RemoveAll(t => t.owner == mb && (method == null || t.method == method));
        internal static bool IsInvoking(MonoBehaviour mb, string method) => _timers.Any(t => t.owner == mb && (method == null || t.method == method));

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            _coroutines.Add(co);
            Step(co);
            return co;
        }
        internal static void StopCoroutine(Coroutine co) { if (co != null) { co.done = true; _coroutines.Remove(co); } }
        internal static void StopCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            foreach (var co in _coroutines.Where(c => c.owner == mb && c.stack.Contains(routine)).ToList()) StopCoroutine(co);
        }
        internal static void StopAllCoroutines(MonoBehaviour mb)
        {
            foreach (var co in _coroutines.Where(c => c.owner == mb).ToList()) StopCoroutine(co);
        }

        private static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stack.Count == 0) { co.done = true; _coroutines.Remove(co); return; }
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { co.done = true; _coroutines.Remove(co); Debug.LogException(e); return; }
                if (!more) { co.stack.Pop(); continue; }
                var cur = top.Current;
                switch (cur)
                {
                    case null: co.wait = null; return;
                    case WaitForSeconds w: var until = Time.time + w.seconds; co.wait = () => Time.time >= until; return;
                    case WaitForSecondsRealtime r: var untilR = Time.realtimeSinceStartup + r.seconds; co.wait = () => Time.realtimeSinceStartup >= untilR; return;
                    case Coroutine other: co.wait = () => other.done; return;
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    // WaitForEndOfFrame, WaitForFixedUpdate and any other unrecognised object
                    // resume on the next frame's coroutine pass, just like null. Unity resumes
                    // WaitForEndOfFrame at the end of the same frame and WaitForFixedUpdate after
                    // the next physics step.
                    default: co.wait = null; return;
                }
            }
        }

        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        internal static float Realtime => (float)_clock.Elapsed.TotalSeconds;

        /// <summary>Runs one frame: time advances by dt, then Start, FixedUpdate, Update, Invoke timers,
        /// coroutines, LateUpdate, and the destroys of this frame.</summary>
        public static void RunFrame(float dt)
        {
            Time.deltaTime = dt * Time.timeScale;
            Time.unscaledDeltaTime = dt;
            Time.time += Time.deltaTime;
            Time.unscaledTime += dt;
            Time.fixedTime = Time.time;
            // One physics step a frame, as long as the frame.
            Time.fixedDeltaTime = Time.deltaTime;
            Time.frameCount++;
            var live = _live.ToList();
            foreach (var b in live)
                if (b is MonoBehaviour mb && !mb._started && Alive(mb)) { mb._started = true; Call(mb, "Start", null); }
            // FixedUpdate runs exactly once per RunFrame. Any fixedDeltaTime a caller sets is
            // overwritten with the frame's scaled delta before it runs. Unity keeps the configured
            // fixedDeltaTime and runs FixedUpdate zero or more times per frame to keep pace.
            foreach (var b in live) if (Alive(b)) Call(b, "FixedUpdate", null);
            foreach (var b in live) if (Alive(b)) Call(b, "Update", null);
            foreach (var t in _timers.Where(t => t.at <= Time.time).ToList())
            {
                _timers.Remove(t);
                if (t.action != null) { t.action(); continue; }
                if (t.owner._destroyed) continue;
                if (t.repeat >= 0) _timers.Add((Time.time + Math.Max(t.repeat, 0.0001f), t.repeat, t.owner, t.method, null));
                Call(t.owner, t.method, null);
            }
            foreach (var co in _coroutines.ToList())
            {
                if (co.done) continue;
                if (co.owner._destroyed) { StopCoroutine(co); continue; }
                // A coroutine whose owner's GameObject is inactive is only skipped, and it
                // continues once the object is active again. Unity stops all of a GameObject's
                // coroutines when that object is deactivated.
                if (!co.owner.gameObject.activeInHierarchy) continue;
                if (co.wait != null && !co.wait()) continue;
                co.wait = null;
                Step(co);
            }
            foreach (var b in live) if (Alive(b)) Call(b, "LateUpdate", null);
            var dead = _toDestroy.ToList();
            _toDestroy.Clear();
            foreach (var o in dead) DestroyNow(o);
        }
        private static bool Alive(Behaviour b) => !b._destroyed && b.isActiveAndEnabled;
    }

    public static class Resources
    {
        /// <summary>Every loaded object of a type, assets and inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = Engine.FindAll<T>();
            if (typeof(T) == typeof(Material) || typeof(T).IsAssignableFrom(typeof(Material)))
                foreach (var r in Engine.FindAll<Renderer>()) foreach (var m in r.sharedMaterials) if (m is T t && !list.Contains(t)) list.Add(t);
            return list.ToArray();
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Func<bool> wait;
        internal bool done;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction { private readonly Func<bool> _p; public WaitUntil(Func<bool> p) { _p = p; } public override bool keepWaiting => !_p(); }
    public sealed class WaitWhile : CustomYieldInstruction { private readonly Func<bool> _p; public WaitWhile(Func<bool> p) { _p = p; } public override bool keepWaiting => _p(); }

    public static class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => Engine.Realtime;
        public static double realtimeSinceStartupAsDouble => Engine.Realtime;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public static class Debug
    {
        private static void Emit(string text, LogType type)
        {
            // When any listener is attached, the text goes only to the listeners, the stack trace
            // argument is always empty, and nothing is printed to the console. Unity passes stack
            // traces to listeners and also writes every message to its own log.
            if (Application._listeners != null) Application._listeners(text, "", type);
            else System.Console.WriteLine("[" + type + ": Unity] " + text);
        }
        public static void Log(object message) => Emit(message?.ToString(), LogType.Log);
        public static void LogWarning(object message) => Emit(message?.ToString(), LogType.Warning);
        public static void LogError(object message) => Emit(message?.ToString(), LogType.Error);
        public static void LogException(Exception e) => Emit(e.ToString(), LogType.Exception);
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d = 0f) { }
        public static void DrawRay(Vector3 a, Vector3 b, Color c, float d = 0f) { }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        internal static LogCallback _listeners;
        public static event LogCallback logMessageReceived { add => _listeners += value; remove => _listeners -= value; }
        public static bool isPlaying => true;
        public static bool isBatchMode => false;
        public static bool isEditor => false;
        public static string version => "0.221.4";
        public static string productName => "Valheim";
        public static int targetFrameRate { get; set; } = 60;
        /// <summary>
        /// platform is always LinuxPlayer here, whatever system runs the code. Unity reports the
        /// platform the player is actually running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "valheim_Data");
        public static string persistentDataPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "data");
        /// <summary>
        /// Quit does nothing here, so the process keeps running. In a Unity player, Quit shuts the
        /// application down.
        /// </summary>
        public static void Quit() { }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Vulkan;
        public static string graphicsDeviceName => "Stand-in graphics device";
        public static int processorCount => Environment.ProcessorCount;
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a blank PNG of the screen's size: there is no renderer to take a picture from.</summary>
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        public static void CaptureScreenshot(string filename, int superSize)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The file is written immediately, during this call. Unity writes the screenshot only
            // after the current frame has been rendered.
            File.WriteAllBytes(filename, Png.Blank(Screen.width * Math.Max(1, superSize), Screen.height * Math.Max(1, superSize)));
        }
    }

    internal static class Png
    {
        public static byte[] Blank(int w, int h) => Encode(w, h, new byte[w * h * 4]);
        public static byte[] Encode(int w, int h, byte[] rgba)
        {
            using var ms = new MemoryStream();
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            Be(ihdr, 0, w); Be(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(ms, "IHDR", ihdr);
            using (var raw = new MemoryStream())
            {
                using (var z = new System.IO.Compression.ZLibStream(raw, System.IO.Compression.CompressionLevel.Fastest, true))
                    for (int y = 0; y < h; y++) { z.WriteByte(0); z.Write(rgba, (h - 1 - y) * w * 4, w * 4); }
                Chunk(ms, "IDAT", raw.ToArray());
            }
            Chunk(ms, "IEND", Array.Empty<byte>());
            return ms.ToArray();
        }
        private static void Be(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        private static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4]; Be(len, 0, data.Length); s.Write(len);
            var td = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) td[i] = (byte)type[i];
            Buffer.BlockCopy(data, 0, td, 4, data.Length);
            s.Write(td);
            uint crc = 0xffffffff;
            foreach (var b in td) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1; }
            crc ^= 0xffffffff;
            var c = new byte[4]; Be(c, 0, (int)crc); s.Write(c);
        }
    }

    public struct LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain",
            "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox",
            "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv",
            "vehicle", "", "", "smoke"
        };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) { int m = 0; foreach (var n in names) { var i = NameToLayer(n); if (i >= 0) m |= 1 << i; } return m; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        /// <summary>The colliders whose object stands within the radius: no shapes are simulated.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, -1);
        /// <summary>
        /// The trigger setting q is ignored, so trigger colliders are always included. A collider
        /// matches when its object's position lies within the radius, regardless of the collider's
        /// shape or size.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Object.FindObjectsOfType<Collider>().Where(c => c.enabled && ((1 << c.gameObject.layer) & layerMask) != 0
                && Vector3.Distance(c.transform.position, position) <= radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            var all = OverlapSphere(position, radius, layerMask);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
        /// <summary>Nothing blocks a line: no solid shapes exist in the stand-in.</summary>
        public static bool Linecast(Vector3 start, Vector3 end) => false;
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => false;
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask = -1) { hit = default; return false; }
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -1) { hit = default; return false; }
        public static bool Raycast(Vector3 origin, Vector3 dir, float maxDistance = float.PositiveInfinity, int layerMask = -1) => false;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Vulkan = 21 }
}

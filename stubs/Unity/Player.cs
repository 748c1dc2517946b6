// Stand-in for the Unity player: loads a scene, plays frames in real time (life cycle called by reflection
// as Unity does, coroutines, a main-thread SynchronizationContext, fixed steps with physics triggers)
// and reads one typed input line at a time in place of the mouse, the keyboard and clicks on UI.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace UnityStandIn
{
    public static class Player
    {
        internal static bool quit, loading;
        private static readonly List<Component> components = new List<Component>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly List<Routine> routines = new List<Routine>();
        private static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static MainThreadContext context = new MainThreadContext();
        private static double lastFrame, waitUntil, fixedTime;

        public static bool HasQuit => quit;

        // Builds the scene with its objects' Awake held back, then wakes every active component in order.
        public static void LoadScene(Action build)
        {
            Unload();
            context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(context);
            quit = false;
            Time.time = 0f;
            Time.frameCount = 0;
            lastFrame = clock.Elapsed.TotalSeconds;
            waitUntil = fixedTime = 0;
            lines.Clear();
            Mouse.current = new Mouse();
            Keyboard.current = new Keyboard();
            UnityEngine.Input.mousePosition = new Vector3(Display.main.systemWidth / 2f, Display.main.systemHeight / 2f, 0f);
            loading = true;
            try { build(); }
            finally { loading = false; }
            for (int i = 0; i < components.Count; i++)
                if (!components[i].destroyed && !components[i].awoken && components[i].gameObject.activeInHierarchy) Awake(components[i]);
        }

        public static void Unload()
        {
            foreach (var go in GameObject.all)
            {
                go.destroyed = true;
                go.components.ForEach(c => c.destroyed = true);
            }
            GameObject.all.Clear();
            components.Clear();
            routines.Clear();
            pendingDestroy.Clear();
            Physics.Reset();
            Application.Reset();
            EventSystem.current = null;
        }

        // Plays frames in real time, reading the typed lines, until the application quits.
        public static void Run(TextReader input)
        {
            new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) lines.Enqueue(line);
                lines.Enqueue(null);
            }) { IsBackground = true }.Start();
            while (!quit) Frame();
        }

        public static void Input(string line) => lines.Enqueue(line);

        public static void Play(float seconds) => PlayUntil(() => false, seconds);

        public static bool PlayUntil(Func<bool> condition, float timeoutSeconds)
        {
            var end = clock.Elapsed.TotalSeconds + timeoutSeconds;
            while (!condition())
            {
                if (quit || clock.Elapsed.TotalSeconds > end) return false;
                Frame();
            }
            return true;
        }

        public static void Frame()
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                var sleep = lastFrame + 1.0 / 60 - clock.Elapsed.TotalSeconds;
                if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
                var now = clock.Elapsed.TotalSeconds;
                // Each frame adds at most 0.1 s of game time, so a 0.5 s stall advances Time.time
                // by only 0.1 s and runs at most 0.1 s worth of fixed steps; Unity's default
                // maximum delta time is a third of a second.
                Time.deltaTime = (float)Math.Min(now - lastFrame, 0.1);
                lastFrame = now;
                Time.time += Time.deltaTime;
                Time.frameCount++;

                foreach (var b in Live())
                    if (!b.started)
                    {
                        b.started = true;
                        Call(b, "Start");
                    }

                var frameDelta = Time.deltaTime;
                for (fixedTime += frameDelta; fixedTime >= Time.fixedDeltaTime; fixedTime -= Time.fixedDeltaTime)
                {
                    Time.deltaTime = Time.fixedDeltaTime;
                    foreach (var b in Live()) Call(b, "FixedUpdate");
                    Physics.Step();
                }
                Time.deltaTime = frameDelta;

                // Input is processed after the fixed steps, before Update, as the Input System does by default.
                Mouse.current.leftButton.NextFrame();
                Keyboard.current.escapeKey.NextFrame();
                Mouse.current.scroll = Vector2.zero;
                EventSystem.pointerOverUI = false;
                if (now >= waitUntil && lines.TryDequeue(out var line)) Execute(line);

                foreach (var b in Live().Where(b => b.started)) Call(b, "Update");

                foreach (var routine in routines.ToList())
                {
                    if (routine.owner.destroyed || !routine.owner.gameObject.activeInHierarchy) routines.Remove(routine);
                    else if (routine.frame < Time.frameCount && Time.time >= routine.resumeAt && !Advance(routine)) routines.Remove(routine);
                }

                context.Drain();

                foreach (var obj in pendingDestroy.ToList()) DestroyNow(obj);
                pendingDestroy.Clear();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        static IEnumerable<MonoBehaviour> Live() =>
            components.OfType<MonoBehaviour>().Where(b => !b.destroyed && b.awoken && b.enabled && b.gameObject.activeInHierarchy).ToList();

        // Life cycle.

        internal static void Call(Component component, string name, params object[] arguments)
        {
            var key = (component.GetType(), name);
            if (!methods.TryGetValue(key, out var method))
            {
                for (var type = component.GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == arguments.Length);
                methods[key] = method;
            }
            try { method?.Invoke(component, arguments); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static void Awake(Component component)
        {
            component.awoken = true;
            Call(component, "Awake");
            if (component is Behaviour b && b.enabled && !component.destroyed) Call(component, "OnEnable");
        }

        internal static void Added(Component component, bool awake)
        {
            components.Add(component);
            if (!loading && awake && component.gameObject.activeInHierarchy) Awake(component);
        }

        internal static void Activated(GameObject go)
        {
            if (loading || !go.activeInHierarchy) return;
            foreach (var component in go.components.ToList().Where(c => !c.destroyed))
            {
                if (!component.awoken) Awake(component);
                else if (component is Behaviour b && b.enabled) Call(b, "OnEnable");
            }
            foreach (Transform child in go.transform)
                if (child.gameObject.activeSelf) Activated(child.gameObject);
        }

        internal static void Deactivated(GameObject go)
        {
            if (loading) return;
            foreach (var component in go.components.Where(c => c.awoken && !c.destroyed).ToList())
            {
                if (component is Behaviour b && b.enabled) Call(b, "OnDisable");
                if (component is MonoBehaviour mb) StopCoroutines(mb);
            }
            foreach (Transform child in go.transform)
                if (child.gameObject.activeSelf) Deactivated(child.gameObject);
        }

        internal static void Destroy(Object obj)
        {
            if (!(obj is null)) pendingDestroy.Add(obj);
        }

        static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is Component component && !(obj is Transform))
            {
                if (component is Behaviour b && b.enabled && b.awoken && b.gameObject.activeInHierarchy) Call(b, "OnDisable");
                // OnDestroy is called even if the component never woke, whereas Unity sends
                // OnDestroy only to objects that were active at some point.
                Call(component, "OnDestroy");
                component.destroyed = true;
                component.gameObject.components.Remove(component);
                return;
            }
            // A Transform passed to Destroy takes its whole GameObject with it; Unity refuses to
            // destroy a Transform and logs an error.
            var go = obj as GameObject ?? ((Transform)obj).gameObject;
            if (go.activeInHierarchy) Deactivated(go);
            foreach (var t in go.transform.Subtree().ToList())
            {
                // As with single components, OnDestroy reaches components in the subtree that
                // never woke, which Unity skips.
                t.gameObject.components.ForEach(c => { Call(c, "OnDestroy"); c.destroyed = true; });
                t.gameObject.destroyed = true;
                GameObject.all.Remove(t.gameObject);
            }
            go.transform.parent?.children.Remove(go.transform);
        }

        // Coroutines: `yield return null` waits a frame, WaitForSeconds its time.

        class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            public float resumeAt;
            public int frame;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator body)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var routine = new Routine { owner = owner, body = body };
            if (Advance(routine)) routines.Add(routine);
            return new Coroutine();
        }

        static bool Advance(Routine routine)
        {
            try
            {
                if (!routine.body.MoveNext()) return false;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
            // Any yielded value other than WaitForSeconds, such as a nested IEnumerator, a
            // Coroutine, WaitUntil or WaitForFixedUpdate, only waits one frame here; Unity waits
            // for each of those on its own terms.
            routine.resumeAt = routine.body.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
            routine.frame = Time.frameCount;
            return true;
        }

        internal static void StopCoroutines(MonoBehaviour owner) => routines.RemoveAll(r => ReferenceEquals(r.owner, owner));

        // The typed input lines of the stand-in: mouse, press, release, scroll, key, click, type, slide, color, wait, show, quit.

        static void Execute(string line)
        {
            if (line == null)
            {
                Application.RequestQuit();
                return;
            }
            var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>().ToList();
            if (words.Count == 0) return;
            string Word(int i) => words[i].Groups[1].Success ? words[i].Groups[1].Value : words[i].Value;
            float Number(int i) => float.Parse(Word(i), CultureInfo.InvariantCulture);
            try
            {
                switch (Word(0))
                {
                    case "mouse": UnityEngine.Input.mousePosition = new Vector3(Number(1), Number(2), 0f); break;
                    case "press": Mouse.current.leftButton.Set(true); break;
                    case "release": Mouse.current.leftButton.Set(false); break;
                    case "scroll": Mouse.current.scroll = new Vector2(0f, Number(1)); break;
                    case "key" when Word(1) == "escape": Keyboard.current.escapeKey.wasPressedThisFrame = true; break;
                    case "click": Click(Find(Word(1))); break;
                    case "type":
                        var field = Find(Word(1)).GetComponent<TMP_InputField>();
                        var text = line.Substring(words[1].Index + words[1].Length).Trim();
                        field.text = text;
                        field.onEndEdit.Invoke(text);
                        break;
                    case "slide":
                        var slider = Find(Word(1));
                        EventSystem.pointerOverUI = true;
                        slider.GetComponent<Slider>().value = Number(2);
                        Pointer<IPointerUpHandler>(slider, h => h.OnPointerUp);
                        break;
                    case "color":
                        ColorUtility.TryParseHtmlString(Word(2), out var color);
                        Find(Word(1)).GetComponent<FlexibleColorPicker>().color = color;
                        break;
                    case "wait": waitUntil = clock.Elapsed.TotalSeconds + Number(1); break;
                    case "show": Show(); break;
                    case "quit": Application.RequestQuit(); break;
                    default: Debug.LogWarning($"Unknown input line: {line}"); break;
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"{line}: {e.Message}");
            }
        }

        static void Pointer<T>(GameObject go, Func<T, Action<PointerEventData>> handler)
        {
            var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            foreach (var h in go.components.Where(c => !c.destroyed).OfType<T>().ToList()) handler(h)(data);
        }

        /// <summary>
        /// Events go only to components on the named object, with no raycast and no bubbling to
        /// parents, unlike Unity's EventSystem, which sends each event to the nearest handler up
        /// the hierarchy from the object under the pointer.
        /// </summary>
        static void Click(GameObject go)
        {
            EventSystem.pointerOverUI = true;
            Pointer<IPointerEnterHandler>(go, h => h.OnPointerEnter);
            Pointer<IPointerDownHandler>(go, h => h.OnPointerDown);
            Pointer<IPointerUpHandler>(go, h => h.OnPointerUp);
            var button = go.GetComponent<Button>();
            if (button != null && button.interactable) button.onClick.Invoke();
            var toggle = go.GetComponent<Toggle>();
            if (toggle != null && toggle.interactable) toggle.isOn = !toggle.isOn;
            Pointer<IPointerExitHandler>(go, h => h.OnPointerExit);
        }

        // An active object by its name or by the end of its path from the root.
        public static GameObject Find(string name)
        {
            var found = GameObject.all.Where(g => !g.destroyed && g.activeInHierarchy)
                .Where(g => g.transform.Path() == name || g.transform.Path().EndsWith("/" + name)).ToList();
            if (found.Count == 1) return found[0];
            if (found.Count == 0) throw new ArgumentException($"no active object '{name}'");
            throw new ArgumentException($"'{name}' is not unique: {string.Join(", ", found.Select(g => g.transform.Path()))}");
        }

        // Prints the active hierarchy as paths, with positions, scales and what the UI parts show.
        static void Show()
        {
            var skybox = RenderSettings.skybox;
            if (skybox != null)
                Console.WriteLine("skybox " + string.Join(" ", new[] { "_GroundColor", "_HorizonColor", "_SkyColor" }
                    .Select(k => $"{k}=#{ColorUtility.ToHtmlStringRGB(skybox.GetColor(k))}")));
            Console.WriteLine("cursor " + (Cursor.texture == null ? "default" : Cursor.texture.name));
            foreach (var root in GameObject.all.Where(g => !g.destroyed && g.transform.parent == null && g.activeSelf).ToList())
                foreach (var t in Active(root.transform))
                {
                    var parts = t.gameObject.components.Where(c => !c.destroyed).Select(c => c.Describe()).Where(d => d != null);
                    Console.WriteLine($"{t.Path()} {t.position} scale {t.localScale} {string.Join(" ", parts)}".TrimEnd());
                }
        }

        static IEnumerable<Transform> Active(Transform t) =>
            new[] { t }.Concat(t.children.Where(c => c.gameObject.activeSelf).SelectMany(Active));

        // Runs await continuations and posted work inside the frame loop, on the main thread.
        sealed class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override SynchronizationContext CreateCopy() => this;

            public void Drain()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var work); n--)
                {
                    try { work.Item1(work.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}

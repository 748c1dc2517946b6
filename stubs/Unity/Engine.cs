// Stand-in for the rest of the Unity engine that the scripts call: camera projection, rendering holders,
// resources, application, debug log, time, coroutine yields and the legacy Input.
using System;
using System.IO;
using System.Linq;
using UnityStandIn;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        private volatile bool done;
        public bool isDone { get => done; internal set => done = value; }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>
        /// Writes to the process console; Unity sends these to its own log and console window.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
        /// <summary>
        /// Draws nothing here, while Unity draws the line in the Scene view.
        /// </summary>
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
    }

    public static class Input
    {
        public static Vector3 mousePosition { get; internal set; }
    }

    public sealed class Display
    {
        public static Display main { get; } = new Display();
        /// <summary>
        /// A fixed 1920 by 1080, whatever the real display is, and the Camera projection uses these
        /// numbers. Unity reports the monitor's native resolution.
        /// </summary>
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    // A perspective camera at its transform, looking along its forward.
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public RenderTexture targetTexture;

        float TanHalf => Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
        float Aspect => (float)Display.main.systemWidth / Display.main.systemHeight;

        public Ray ScreenPointToRay(Vector3 position)
        {
            float nx = position.x / Display.main.systemWidth * 2f - 1f, ny = position.y / Display.main.systemHeight * 2f - 1f;
            return new Ray(transform.position, transform.rotation * new Vector3(nx * TanHalf * Aspect, ny * TanHalf, 1f));
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3((local.x / (local.z * TanHalf * Aspect) + 1f) / 2f, (local.y / (local.z * TanHalf) + 1f) / 2f, local.z);
        }
    }

    public class Canvas : Behaviour
    {
        public Camera worldCamera;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        /// <summary>
        /// Does nothing here; Unity frees the texture's hardware resources.
        /// </summary>
        public void Release() { }
    }

    public class Sprite : Object { }

    public class Shader : Object
    {
        /// <summary>
        /// Always gives a new shader, even for a name that does not exist; Unity returns null then.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly System.Collections.Generic.Dictionary<string, Color> colors = new System.Collections.Generic.Dictionary<string, Color>();

        public Material(Shader shader) { name = shader.name; }

        public Texture mainTexture { get; set; }
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var color) ? color : new Color(0f, 0f, 0f, 0f);
    }

    public class Renderer : Component
    {
        public Material[] materials = { new Material(Shader.Find("Standard")) };
    }

    public class MeshRenderer : Renderer { }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
    }

    public enum CursorMode { Auto, ForceSoftware }

    public static class Cursor
    {
        internal static Texture2D texture;
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) => Cursor.texture = texture;
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    // Reads the Resources folder copied beside the build.
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            var folder = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", System.IO.Path.GetDirectoryName(path) ?? "");
            var file = Directory.Exists(folder) ? Directory.GetFiles(folder, System.IO.Path.GetFileName(path) + ".*").FirstOrDefault() : null;
            // Only TextAsset loads here: any other type, or a missing file, gives null, while
            // Unity loads any asset type.
            return typeof(T) == typeof(TextAsset) && file != null ? (T)(Object)new TextAsset(File.ReadAllText(file)) : null;
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// The machine name stands in for Unity's per-device identifier.
        /// </summary>
        public static string deviceUniqueIdentifier => Environment.MachineName;
    }

    public static class Application
    {
        public static string streamingAssetsPath => System.IO.Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static event Func<bool> wantsToQuit;

        public static void Quit() => Player.quit = true;

        // The window is closed: quits unless a handler of wantsToQuit says no.
        internal static void RequestQuit()
        {
            if (wantsToQuit == null || wantsToQuit.GetInvocationList().Cast<Func<bool>>().All(handler => handler())) Quit();
        }

        internal static void Reset() => wantsToQuit = null;
    }
}

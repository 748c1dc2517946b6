// Stand-in for Vuplex 3D WebView's WebViewPrefab: keeps its url and size; the page is not rendered.
// It is initialized a frame after it starts, with its InitialUrl loaded.
using System.Threading.Tasks;
using UnityEngine;

namespace Vuplex.WebView
{
    public interface IWebView
    {
        string Url { get; }
        Vector2Int Size { get; }
        void LoadUrl(string url);
        void Resize(int width, int height);
    }

    public class WebViewPrefab : MonoBehaviour
    {
        public string InitialUrl = "";
        public bool isActive;
        public bool ClickingEnabled = true;

        private readonly TaskCompletionSource<bool> initialized = new TaskCompletionSource<bool>();
        private int startFrame;

        public IWebView WebView { get; private set; }

        void Start() => startFrame = Time.frameCount;

        void Update()
        {
            if (WebView != null || Time.frameCount <= startFrame) return;
            // The size is fixed at 1280x720 here. In Vuplex it follows the prefab's dimensions and
            // resolution.
            WebView = new StandInWebView { Url = InitialUrl, Size = new Vector2Int(1280, 720) };
            initialized.SetResult(true);
        }

        public Task WaitUntilInitialized() => initialized.Task;

        internal override string Describe() => WebView == null ? "not initialized" : $"url={WebView.Url} size={WebView.Size.x}x{WebView.Size.y}";

        class StandInWebView : IWebView
        {
            public string Url { get; set; }
            public Vector2Int Size { get; set; }
            public void LoadUrl(string url) => Url = url;
            public void Resize(int width, int height) => Size = new Vector2Int(width, height);
        }
    }
}

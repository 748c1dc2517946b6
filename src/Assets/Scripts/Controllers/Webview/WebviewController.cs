/*
 * Waits for the window's web view to finish initializing, then flags it on the owning
 * WindowEntity; it also toggles whether the page receives clicks.
 */
using UnityEngine;
using Vuplex.WebView;

public class WebviewController : MonoBehaviour
{
    public WebViewPrefab webViewPrefab;
    public GameObject blurOverlay;
    public WindowEntity windowEntity;

    private async void Start()
    {
        await webViewPrefab.WaitUntilInitialized();
        windowEntity.isWebviewInitialized = true;
    }

    // Whether the page takes the pointer's clicks
    public void SetWebviewActive(bool isActive)
    {
        webViewPrefab.ClickingEnabled = isActive;
    }
}

/*
 * Decides for each window whether its webview renders at full resolution. ResolutionScaling walks
 * the current workspace's windows and tests each one against the main camera's view and a distance
 * limit. SetWebviewRendering resizes a webview to a size derived from its settings or to a fixed
 * 1280x720 and toggles a blur overlay to match.
 */
using System.Collections;
using UnityEngine;

public class FrustumResolutionScaling : MonoBehaviour
{
    GameManager gameManager;
    static Vector2Int resolution = new Vector2Int(1280, 720);
    public float maxDistance = 60f;
    void Awake()
    {
        gameManager = GetComponent<GameManager>();
    }
    void Update()
    {       
    }

    public IEnumerator ResolutionScaling()
    {
        for (int i = 0; i < gameManager.workspaceController.currentWorkspace.windowEntities.Count; i++)
        {
            var instantiatedWindow = gameManager.workspaceController.currentWorkspace.windowEntities[i];

            // Skips null and inactive windows, the window with the tutorial guid and webviews not
            // yet initialized.
            if (instantiatedWindow != null && instantiatedWindow.gameObject.activeInHierarchy && instantiatedWindow.windowSettings.guid != "tutorialguid" && instantiatedWindow.isWebviewInitialized == true)
            {
                var rect = instantiatedWindow.bodyPanel.GetComponent<RectTransform>();

                Vector3 p = gameManager.cameraController.mainCamera.transform.InverseTransformPoint(instantiatedWindow.transform.position);

                bool inFrustum = UIVisibilityUtility.IsVisibleToCamera(rect, gameManager.cameraController.mainCamera);
                // z is depth in camera space: only points in front of the camera and nearer than
                // maxDistance (60 by default) pass.
                bool inDistance = p.z > 0f && p.z < maxDistance;

                if (inFrustum && inDistance)
                {
                    if (!instantiatedWindow.isWebviewRendering)
                    {
                    }
                }
                else
                {
                    if (instantiatedWindow.isWebviewRendering)
                    {
                    }
                }
                // Yields after each window that passes the filter, spreading the work over frames;
                // Count is read again after each resume.
                yield return new WaitForSeconds(0f);
            }
        }
    }

    public void SetWebviewRendering(WindowEntity instantiatedWindow, bool isEnabled = true)
    {
        if(isEnabled)
        {
            // Example: content 1920x1080 at scale 2 on a window that is not a portfolio gives
            // 3840x2160, and a portfolio at scale 3 gives 1920x1080. The int cast truncates.
            var portfolioScale = instantiatedWindow.isPortfolio ? 3 : 1;

            var contentX = (int)(instantiatedWindow.windowSettings.contentResolution[0] * ((instantiatedWindow.windowSettings.scale[0]) / portfolioScale));
            var contentY = (int)(instantiatedWindow.windowSettings.contentResolution[1] * ((instantiatedWindow.windowSettings.scale[1]) / portfolioScale));

            instantiatedWindow.webviewController.webViewPrefab.WebView.Resize(contentX, contentY);
        }
        else
            instantiatedWindow.webviewController.webViewPrefab.WebView.Resize(resolution.x, resolution.y);

        instantiatedWindow.isWebviewRendering = isEnabled;
        instantiatedWindow.webviewController.blurOverlay.SetActive(!isEnabled);
    }

    void FreezeWindow(WindowEntity instantiatedWindow)
    {
        instantiatedWindow.isWebviewRendering = false;
        instantiatedWindow.webviewController.webViewPrefab.WebView.Resize(resolution.x, resolution.y);
    }
}

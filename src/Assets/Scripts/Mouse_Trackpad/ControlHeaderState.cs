/*
 * Each frame, casts a ray from the mouse into the ControlWindow layer and switches the hovered
 * window's control buttons to hover mode. When the pointer leaves, the last window's buttons stay
 * selected if a window is still active under mouse or trackpad rules, and otherwise reset to
 * default.
 */
using UnityEngine;

public class ControlHeaderState : MonoBehaviour
{
    private CameraController cameraController;
    private GameManager gameManager;
    private Ray ray;

    public WindowEntity currentWindowEntity;
    
    private int controlBorderMask;

    public bool isFullScreen;

    private void Awake() {
        gameManager = GetComponent<GameManager>();
        cameraController = GameObject.FindWithTag("Player").GetComponent<CameraController>();

        controlBorderMask = LayerMask.GetMask("ControlWindow");
    }

    void Update() {

        ray = cameraController.mainCamera.ScreenPointToRay(Input.mousePosition);

        if (Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, controlBorderMask)) {
            ControlWindow hoveredControlWindow = hit.collider.GetComponent<ControlWindow>();

            if (currentWindowEntity != hoveredControlWindow.windowEntity) {
                currentWindowEntity = hoveredControlWindow.windowEntity;
            }

            // Calls SetHoverButtons only when the state is not already Hovered, so it is not
            // re-applied every frame while the pointer stays on the window.
            if (hoveredControlWindow != null && hoveredControlWindow.controlWindowUi.controlWindowState != ControlWindowState.Hovered) {
                hoveredControlWindow.controlWindowUi.SetHoverButtons();
            }
        } else if (currentWindowEntity != null) {
            // Keeps currentWindowEntity while a window is active so its selected buttons stay
            // shown; it is cleared only on the default-buttons path.
            if (gameManager.activeWindow != null && (gameManager.trackpadWindowRules.activeWindow != null || gameManager.mouseWindowRules.activeWindow != null)) {
                currentWindowEntity.controlWindow.controlWindowUi.SetSelectedButtons();
            } else {
                currentWindowEntity.controlWindow.controlWindowUi.SetDefaultButtons();
                currentWindowEntity = null;
            }
        }

    }
}

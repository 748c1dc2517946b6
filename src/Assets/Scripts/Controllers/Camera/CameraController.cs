using UnityEngine;

public class CameraController : MonoBehaviour
{
    public Camera mainCamera;
    public InputState inputState = InputState.Mouse;
    public PlayerInputActions inputActions;

    public Vector2 scrollVelocity;
    public float scrollDecay = 5f;
    public float zoomSpeed = 1f;
    public float floorHeight = -5f;
    public Vector3 targetPosition;
    public float lastZoom;

    private GameManager gameManager;

    private void Awake()
    {
        gameManager = GameObject.FindWithTag("GameManager").GetComponent<GameManager>();
        inputActions = new PlayerInputActions();
        inputActions.Enable();
        targetPosition = transform.position;
    }

    private void Update()
    {
        // The mouse wheel zooms along the camera's forward, unless a window is in navigation mode
        Vector2 scroll = inputActions.Player.MouseWheel.ReadValue<Vector2>();
        if (scroll.y != 0f && !gameManager.mouseWindowRules.isDoubleClick && !gameManager.trackpadWindowRules.isDoubleTap)
        {
            targetPosition = GetFloorClamp(targetPosition, targetPosition + transform.forward * scroll.y * zoomSpeed);
        }

        transform.position = GetFloorClamp(transform.position, Vector3.Lerp(transform.position, targetPosition, 1 - Mathf.Exp(-scrollDecay * Time.deltaTime)));
    }

    public void SetZoomState(float zoom)
    {
        lastZoom = zoom;
    }

    public void ResetCamera()
    {
        scrollVelocity = Vector2.zero;
        lastZoom = 0f;
    }

    // Keeps the target above the floor; from below it, it can only rise
    public Vector3 GetFloorClamp(Vector3 current, Vector3 target)
    {
        return new Vector3(target.x, Mathf.Max(target.y, Mathf.Min(current.y, floorHeight)), target.z);
    }

    // Zooming out lands in front of the portal, with room for the zoom
    public void TeleportTo(Vector3 position, float zoom, bool isZoomIn)
    {
        if (!isZoomIn)
        {
            position -= transform.forward * (WindowEntity.cameraOffset + Mathf.Abs(zoom));
        }
        transform.position = position;
        targetPosition = position;
        scrollVelocity = Vector2.zero;
    }
}

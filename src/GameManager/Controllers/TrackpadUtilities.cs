/*
 * Converts trackpad pan and zoom values into movement for the active window, and declares the
 * entry points of a native trackpad plugin. Awake caches the GameManager on the same GameObject.
 * GetTargetPosition reads the public pan and zoom fields. While panning, it returns an absolute
 * position built from the window's Rigidbody position and the window's own axes. Otherwise, if
 * zoom differs from the caller's lastZoom, it returns only a forward offset scaled by frame time.
 */
using System.Collections;
using System.Runtime.InteropServices;
using UnityEngine;

public class TrackpadUtilities : MonoBehaviour
{
    private GameManager gameManager;
    public float panSpeed = 2f;
    public float trackpadZoomSpeed = 2f;
    /// <summary>
    /// GetTargetPosition reads these values as they stand, and nothing in this class writes them.
    /// </summary>
    public float panDeltaX;
    public float panDeltaY;
    public float scrollY;
    public float zoom;
    private bool isRunning = true;

    [DllImport("UnityTrackpadPlugin", EntryPoint = "StartTrackpadPlugin")]
    private static extern void StartTrackpadPlugin();

    [DllImport("UnityTrackpadPlugin", EntryPoint = "StopTrackpadPlugin")]
    private static extern void StopTrackpadPlugin();

    [DllImport("UnityTrackpadPlugin", EntryPoint = "GetMagnificationDelta")]
    private static extern float GetMagnificationDelta();

    [DllImport("UnityTrackpadPlugin", EntryPoint = "GetPanDeltaX")]
    public static extern float GetPanDeltaX();

    [DllImport("UnityTrackpadPlugin", EntryPoint = "GetPanDeltaY")]
    public static extern float GetPanDeltaY();

    [DllImport("UnityTrackpadPlugin", EntryPoint = "GetMouseScrollDeltaY")]
    private static extern float GetMouseScrollDeltaY();

    [DllImport("UnityTrackpadPlugin", EntryPoint = "SetTrackpadPanningEnabled")]
    public static extern void SetTrackpadPanningEnabled(bool enabled);

    public void Awake()
    {
        gameManager = GetComponent<GameManager>();
    }

    public IEnumerator SetTrackpadPluginRunningState(bool isRunning, float timer = 0.5f)
    {
        yield return new WaitForSeconds(0);
    }

    public Vector3 GetTargetPosition(
        bool isPanning,
        float lastZoom,
        GameObject activeWindow,
        float invertX = 1,
        float invertY = 1,
        float invertZ = 1
    )
    {
        if (isPanning)
        {
            // Deltas of magnitude 1 or less are ignored and Vector3.zero is returned, even if zoom
            // changed, because the zoom branch is an else. Example: panDeltaX 20, panDeltaY 20 and
            // panSpeed 2 move 4 units against the window's right axis and 4 along its up axis.
            // Invert values of -1 flip an axis.
            if (Mathf.Abs(panDeltaX) > 1 || Mathf.Abs(panDeltaY) > 1)
            {
                float y = (panDeltaY / 10) * panSpeed;

                return activeWindow.GetComponent<Rigidbody>().position
                    + ((-panDeltaX / 10f) * panSpeed * activeWindow.transform.right * invertX)
                    + (y * activeWindow.transform.up * invertY)
                    + ((-zoom) * activeWindow.transform.forward * invertZ);
            }
        }
        else if (lastZoom != zoom)
        {
            Vector2 scroll = new Vector2();

            scroll += zoom * Vector2.up * 1000;

            // Example: zoom 0.01, trackpadZoomSpeed 2 and a 0.016 s frame give -0.01 * 1000 * 2 *
            // 0.016 = -0.32 along forward.
            float y = -scroll.y * trackpadZoomSpeed * Time.deltaTime;

            return (activeWindow.transform.forward * y * invertZ);
        }

        return Vector3.zero;
    }
}

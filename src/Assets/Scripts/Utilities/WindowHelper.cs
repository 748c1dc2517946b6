using UnityEngine;

public static class WindowHelper
{
    // Where the pointer's ray meets the plane at z
    public static Vector3 GetMouseWorldOnPlane(float z, Camera cam)
    {
        Ray ray = cam.ScreenPointToRay(Input.mousePosition);
        // Ray parameter at the plane. For example, origin z −10, direction z 0.5 and plane z 0
        // give 20. A ray parallel to the plane gives an infinite or NaN result, not an exception.
        float distance = (z - ray.origin.z) / ray.direction.z;
        return ray.origin + ray.direction * distance;
    }

    // The window of a clicked collider: its parent's, its web view's, its own, or the first child's of its parent
    public static WindowEntity GetClickedWindow(Collider collider)
    {
        // The first match wins. The collider needs a parent, and a grandparent if the first check
        // fails, or this throws.
        WindowEntity window = collider.transform.parent.gameObject.GetComponent<WindowEntity>();
        if (window == null)
        {
            WebviewController webviewController = collider.transform.parent.parent.GetComponent<WebviewController>();
            window = webviewController != null ? webviewController.windowEntity : null;
        }
        if (window == null)
        {
            window = collider.transform.GetComponent<WindowEntity>();
        }
        if (window == null)
        {
            window = collider.transform.parent.GetChild(0).GetComponent<WindowEntity>();
        }
        return window;
    }
}

using UnityEngine;

public static class WindowHelper
{
    // Where the pointer's ray meets the plane at z
    public static Vector3 GetMouseWorldOnPlane(float z, Camera cam)
    {
        Ray ray = cam.ScreenPointToRay(Input.mousePosition);
        float distance = (z - ray.origin.z) / ray.direction.z;
        return ray.origin + ray.direction * distance;
    }
}

/*
 * Two small helpers: one capitalizes a string's first letter, the other tests whether a UI
 * rectangle appears in a camera's view.
 */
using UnityEngine;

public static class StringExtensions
{
    public static string UppercaseFirst(this string value)
    {
        // Null or empty input is returned unchanged; "hello" becomes "Hello".
        if (string.IsNullOrEmpty(value)) return value;
        return char.ToUpper(value[0]) + value.Substring(1);
    }
}
public static class UIVisibilityUtility
{
    public static bool IsVisibleToCamera(RectTransform rect, Camera cam)
    {
        Vector3[] corners = new Vector3[4];
        rect.GetWorldCorners(corners);

        // Returns true as soon as one corner is in front of the camera and inside the 0 to 1
        // viewport square.
        for (int i = 0; i < 4; i++)
        {
            Vector3 viewport = cam.WorldToViewportPoint(corners[i]);
            if (viewport.z < 0f) continue;
            if (viewport.x < 0f || viewport.x > 1f) continue;
            if (viewport.y < 0f || viewport.y > 1f) continue;

            return true; 
        }
        return false;
    }
}

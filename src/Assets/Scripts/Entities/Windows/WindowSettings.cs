/*
 * Serializable record of a window's saved state. Ids, URL and title default to empty strings; the
 * position, scale and resolution arrays default to null.
 */
using System;

[Serializable]
public class WindowSettings
{
    public string portalWorkspaceId = "";
    public string workspaceId = "";
    public string appId = "";
    public string guid = "";
    public string propertyId = "";
    public string url = "";
    public string title = "";
    public float[] position;
    public float[] portalWorkspacePosition;
    public float[] scale;
    public int[] contentResolution;
}

/*
 * Switches the system cursor between the platform default (index 0) and a texture from
 * cursorImages. The texture's hotspot sits at the image centre, for example (16, 16) for a 32×32
 * texture, and isDefaultCursor records which kind is showing.
 */
using UnityEngine;

public class CursorController : MonoBehaviour
{
    public Texture2D[] cursorImages;
    public bool isDefaultCursor = true;

    public void SetCursorImage(int index)
    {
        if (index == 0)
        {
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            if (!isDefaultCursor)
            {
                isDefaultCursor = true;
            }

            return;
        }

        Vector2 cursorHotspot = new Vector2(
            cursorImages[index].width / 2f,
            cursorImages[index].height / 2f
        );
        Cursor.SetCursor(cursorImages[index], cursorHotspot, CursorMode.Auto);
        if (isDefaultCursor)
        {
            isDefaultCursor = false;
        }
    }
}

/*
 * Holds a window header's title field, image, owning ControlWindow and HeaderUi, the last fetched
 * in Start.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HeaderEntity : MonoBehaviour
{
    public HeaderUi headerUi;
    public TMP_InputField title;
    public ControlWindow controlWindowUi;
    public Image headerImage;
    
    public void Start()
    {
        headerUi = GetComponent<HeaderUi>();
    }
}

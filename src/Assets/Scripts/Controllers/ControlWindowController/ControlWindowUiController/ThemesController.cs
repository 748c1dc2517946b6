/*
 * Hides every theme color picker when the left mouse button is pressed while the pointer is not
 * over a UI element, checked once per frame.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

public class ThemesController : MonoBehaviour
{
    public GameObject[] buttons;
    public GameObject[] colorPicker;

    void Awake()
    {

    }

    void Update()
    {
        if (Mouse.current.leftButton.wasPressedThisFrame && !EventSystem.current.IsPointerOverGameObject())
        {
            EnableColorPicker(false);
        }
    }

    private void EnableColorPicker(bool status)
    {
        foreach (GameObject color in colorPicker)
            color.SetActive(status);
    }
}

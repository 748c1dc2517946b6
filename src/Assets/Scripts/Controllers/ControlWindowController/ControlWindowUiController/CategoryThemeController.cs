/*
 * Gives a theme color swatch hover and press feedback and applies a chosen color to the skybox.
 * Awake takes the swatch's first child as the hover outline and its second as the pressed panel,
 * so the color container needs at least two children in that order.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class CategoryThemeController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    public CategoryPicker categoryPicker;
    public Image colorContainer;
    Button button;
    GameObject outline;
    GameObject panelPressed;
    void Awake()
    {
        outline = colorContainer.transform.GetChild(0).gameObject;
        panelPressed = colorContainer.transform.GetChild(1).gameObject;
        button = GetComponent<Button>();
    }
    public void OnPointerEnter(PointerEventData eventData)
    {
        outline.SetActive(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        outline.SetActive(false);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        panelPressed.SetActive(true);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        panelPressed.SetActive(false);
    }

    public void SetThemeColor(Color color)
    {
        // The property name comes from categoryPicker's ToString, so a value printing as Top gives
        // _TopColor on the skybox material.
        string key = $"_{categoryPicker}Color";
        RenderSettings.skybox.SetColor(key, color);
        colorContainer.color = color;
    }
}

/*
 * Swaps the sprites of the window's control buttons between the default, hovered and selected sets
 * and records the set shown in controlWindowState.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ControlWindowUi : MonoBehaviour
{
    public Sprite defaultIcon;
    public List<Sprite> selectedIcons;
    public List<Sprite> hoveredIcons;
    public List<Button> buttons;
    public ControlWindowState controlWindowState;

    void Awake()
    {
        buttons = new List<Button>(GetComponentsInChildren<Button>());
    }

    public void SetDefaultButtons()
    {
        foreach (Button button in buttons)
            button.image.sprite = defaultIcon;
        controlWindowState = ControlWindowState.Default;
    }

    public void SetHoverButtons()
    {
        // hoveredIcons and selectedIcons are indexed in parallel with buttons, so each needs at
        // least as many entries as there are buttons.
        for (int i = 0; i < buttons.Count; i++)
            buttons[i].image.sprite = hoveredIcons[i];
        controlWindowState = ControlWindowState.Hovered;
    }

    public void SetSelectedButtons()
    {
        for(int i = 0; i < buttons.Count; i++)
            buttons[i].image.sprite = selectedIcons[i];
        controlWindowState = ControlWindowState.Selected;
    }
}

// Stand-in for the asset-store Flexible Color Picker: a colour, its starting colour, and an event when it changes.
using System;
using UnityEngine;
using UnityEngine.Events;

public class FlexibleColorPicker : MonoBehaviour
{
    public Color startingColor = Color.white;
    public ColorUpdateEvent onColorChange = new ColorUpdateEvent();
    private Color current;

    void Start() => current = startingColor;

    public Color color
    {
        get => current;
        set
        {
            current = value;
            onColorChange.Invoke(value);
        }
    }

    internal override string Describe() => $"color=#{ColorUtility.ToHtmlStringRGB(current)}";

    [Serializable]
    public class ColorUpdateEvent : UnityEvent<Color> { }
}

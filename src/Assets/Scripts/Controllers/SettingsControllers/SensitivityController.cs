/*
 * Keeps per-axis invert toggles and sensitivity sliders in sync with two tuples and saves changes
 * through a workspace update. Start wires the listeners: a toggle change updates its visuals and
 * the invert tuple and queues an update at once. A slider change updates its label and the
 * sensitivity tuple, and the update is queued only when the left pointer is released on the
 * slider. SetUiLoadedValues pushes the tuples back into the controls.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SensitivityController : MonoBehaviour
{
    public HomebarController homebarController;

    public Toggle[] toggles;
    public Slider[] sensitivitySlider;
    public TextMeshProUGUI[] sensitivitySliderText;
    /// <summary>
    /// Tuples are immutable, so the setters replace them whole from the three controls; the
    /// defaults are no inversion and 50 on each axis.
    /// </summary>
    public Tuple<bool, bool, bool> invertXYZ = new Tuple<bool, bool, bool>(false, false, false);
    public Tuple<float, float, float> sensitivity = new Tuple<float, float, float>(50f, 50f, 50f);

    void Start()
    {
        SetToggleListener();
        SetSliderListener();
    }

    public async void QueueUpdateWorkspace()
    {
        await homebarController.gameManager.persistencyManager.queueHttpController.QueueUpdateWorkspace(false);
    }

    public void SetInvertValue()
    {
        invertXYZ = new Tuple<bool, bool, bool>(toggles[0].isOn, toggles[1].isOn, toggles[2].isOn);
    }

    public void SetSensitivityValue()
    {
        sensitivity = new Tuple<float, float, float>(sensitivitySlider[0].value, sensitivitySlider[1].value, sensitivitySlider[2].value);
    }

    public void SetUiLoadedValues()
    {
        bool[] invertValues = { invertXYZ.Item1, invertXYZ.Item2, invertXYZ.Item3 };
        // The WithoutNotify setters keep loading from firing the listeners and queuing updates, so
        // the visuals those listeners would set are updated directly here. Three toggles, sliders
        // and labels are assumed.
        for (int i = 0; i < 3; i++)
        {
            toggles[i].SetIsOnWithoutNotify(invertValues[i]);
            SetToggleUi(invertValues[i], i);
        }
        float[] sensitivityValues = { sensitivity.Item1, sensitivity.Item2, sensitivity.Item3 };
        for (int i = 0; i < 3; i++)
        {
            sensitivitySlider[i].SetValueWithoutNotify(sensitivityValues[i]);
            UpdateTextValue(sensitivityValues[i], i);
        }
    }

    private void SetToggleUi(bool value, int index)
    {
        toggles[index].graphic.enabled = value;
        // Shows the toggle's checkmark graphic when on and its first child's Image when off.
        toggles[index].transform.GetChild(0).GetComponent<Image>().enabled = !value; 
    }

    private void UpdateTextValue(float value, int index)
    {
        sensitivitySliderText[index].text = value.ToString();
    }

    private void SetToggleListener()
    {
        for(int i = 0; i < toggles.Length; i++)
        {
            // Copies the loop variable so each lambda captures its own index.
            int index = i;
            toggles[index].onValueChanged.AddListener((bool value) => { SetToggleUi(value, index); SetInvertValue(); QueueUpdateWorkspace(); });
            SetToggleUi(toggles[i].isOn, index);
        }
    }

    private void SetSliderListener()
    {
        for(int i = 0; i < sensitivitySlider.Length; i++)
        {
            int index = i;
            sensitivitySlider[index].onValueChanged.AddListener((float value) => { UpdateTextValue(value: value, index: index); SetSensitivityValue(); });
            UpdateTextValue(sensitivitySlider[index].value, index);
           
            // A drag fires onValueChanged many times but this release callback once, so a drag
            // queues one update.
            var listener = sensitivitySlider[index].gameObject.AddComponent<PointerUpListener>();
            listener.OnPointerUpCallback = () =>
            {
                QueueUpdateWorkspace();
            };
        }
    }
}

/*
 * Rewrites the bound text every frame with the current local time and date.
 */
using TMPro;
using UnityEngine;

public class DateTimeUpdater : MonoBehaviour
{
    [SerializeField]
    private TMP_Text timeDateText;

    void Update()
    {
        timeDateText.text = System.DateTime.Now.ToString("h:mmtt\nMM/dd/yyyy");
    }
}

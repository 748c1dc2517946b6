/*
 * Highlights the selected tutorial category and, after a 100 ms delay, makes the matching page
 * panel re-select its last page, which restarts that page's videos.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

public class CategoryPanelController : MonoBehaviour
{
    public Sprite[] buttonStatus;
    public Button[] categoryButtons;
    
    TutorialPanelController tutorialPanelController;

    void Awake()
    {
        tutorialPanelController = transform.parent.GetComponent<TutorialPanelController>();
    }

    public void SetButtonStatus(int buttonIndex)
    {
        for (int i = 0; i < categoryButtons.Length; i++)
        {
            categoryButtons[i].image.sprite = buttonStatus[0];
        }

        categoryButtons[buttonIndex].image.sprite = buttonStatus[1];

        PagePanelStatus(buttonIndex);
    }

    public async void PagePanelStatus(int buttonIndex)
    {
        await Task.Delay(100);

        // Page panels are indexed in the same order as the category buttons.
        var pagePanel = tutorialPanelController.pagePanelController[buttonIndex];
        pagePanel.SetButtonStatus(pagePanel.lastButtonIndex);
    }
}

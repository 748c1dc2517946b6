/*
 * Holds the tutorial's category panel and page panels, which find it on their parent.
 */
using UnityEngine;

public class TutorialPanelController : MonoBehaviour
{
    public CategoryPanelController categoryPanelController;
    public PagePanelController[] pagePanelController;
}

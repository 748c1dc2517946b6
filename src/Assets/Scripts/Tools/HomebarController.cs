/*
 * Holds inspector-assigned references to four other components and defines no behaviour of its
 * own.
 */
using UnityEngine;

public class HomebarController : MonoBehaviour
{
    public SensitivityController sensitivityController;
    public GameManager gameManager;
    public ThemesController themesController;
    public ButtonPortalEntity buttonPortalEntity;

}

using UnityEngine;
using UnityEngine.InputSystem;

public class WindowResizing : MonoBehaviour
{
    private GameManager gameManager;

    private void Awake()
    {
        gameManager = GetComponent<GameManager>();
    }

    // The default cursor comes back once the button is up after a drag
    private void Update()
    {
        if (!gameManager.cursorController.isDefaultCursor && !Mouse.current.leftButton.IsPressed())
        {
            gameManager.cursorController.SetCursorImage(0);
        }
    }
}

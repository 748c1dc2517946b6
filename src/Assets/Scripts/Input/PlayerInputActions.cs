using UnityEngine.InputSystem;

// The C# class the Input System generates for the project's input actions.
public class PlayerInputActions
{
    public PlayerActions Player = new PlayerActions
    {
        MouseWheel = new InputAction("MouseWheel", binding: "<Mouse>/scroll")
    };

    public void Enable()
    {
        Player.MouseWheel.Enable();
    }

    public struct PlayerActions
    {
        public InputAction MouseWheel;
    }
}

using UnityEngine;

public class WindowResizing : MonoBehaviour
{
}

using UnityEngine;

/// <summary>
/// Teleports the player through a portal's enter or exit collider and switches the workspace
/// accordingly.
/// </summary>
public class PortalTeleporter : MonoBehaviour
{
  public PortalEntity portalEntity;
  Transform player;
  public Transform reciever;
  private bool playerIsOverlapping = false;
  CameraController cameraController;
  GameManager gameManager;
  Vector3 defaultScale;

  private void Awake()
  {
    gameManager = FindFirstObjectByType<GameManager>();
    // An object tagged Player carrying a CameraController must exist when this wakes.
    player = GameObject.FindGameObjectWithTag("Player").transform;
    cameraController = player.GetComponent<CameraController>();
    defaultScale = transform.localScale;
  }

  /// <summary>
  /// Only the enter collider is rescaled: to its default scale while zooming, else shrunk to 0.1 on
  /// x and y with its z kept.
  /// </summary>
  public void SetPortalScale(bool isZooming)
  {
    if (isZooming)
    {
      if (transform.localScale != defaultScale)
      {
        if (gameObject == portalEntity.portalEnterCollider)
        {
          transform.localScale = defaultScale;
        }
      }
    }
    else if (transform.localScale != new Vector3(0.1f, 0.1f, defaultScale.z))
    {
      if (gameObject == portalEntity.portalEnterCollider)
      {
        transform.localScale = new Vector3(0.1f, 0.1f, defaultScale.z);
      }
    }
  }

  private void Update()
  {
    SetTeleporter();
  }

  public void SetTeleporter()
  {
    if (playerIsOverlapping)
    {
      // Player is overlaping portal scale so we can use this for teleporting if dot product is negative (less than 0)
      Vector3 portalToPlayer = player.position - transform.position;
      float dotProduct = Vector3.Dot(transform.up, portalToPlayer);

      // If this is negative, player is moving towards this portal (otherwise, it would be positive or 0)
      if (dotProduct < 0f)
      {
        // Teleport the player to their positon relative to the reciever portal
        if (gameObject == portalEntity.portalExitCollider)
        {
          // Zoom is scaled to a z offset. For example, lastZoom 0.3 gives 30.
          HandleZoomOut(cameraController.lastZoom * 100);
        }
        else if (gameObject == portalEntity.portalEnterCollider)
        {
          // x and z compare with themselves, so this only requires a y scale of exactly 10, as an
          // exact float comparison.
          if (transform.localScale == new Vector3(transform.localScale.x, 10f, transform.localScale.z))
          {
            HandleZoomIn(portalToPlayer, cameraController.lastZoom * 100);
          }
        }

        // This is reset after any crossing, so one overlap triggers at most once until the next
        // enter.
        playerIsOverlapping = false;
      }
    }
  }

  void HandleZoomOut(float zOffset)
  {
    // Stores the camera's offset from the workspace with a fixed z of −2.5. HandleZoomIn subtracts
    // the x and y on the way back in.
    portalEntity.workspaceEntity.lastCameraPosition = new Vector3(
        portalEntity.workspaceEntity.transform.position.x - cameraController.targetPosition.x,
        portalEntity.workspaceEntity.transform.position.y - cameraController.targetPosition.y,
        -2.5f // save window position to recorrect
        );

    cameraController.TeleportTo(reciever.position, zOffset, false);

    gameManager.workspaceController.WorkspaceChanged(portalEntity.previousWorkspace, false);
  }

  void HandleZoomIn(Vector3 portalToPlayer, float lastZoom)
  {
    // For example, receiver (0,0,0), portalToPlayer (1,0,−2) and a saved offset (3,1) give
    // (−2,−1,−2).
    WorkspaceEntity workspace = portalEntity.workspaceEntity;
    Vector3 lastPlayerPos = workspace.lastCameraPosition;

    // A NaN offset falls back to zero, so the camera lands at receiver plus portalToPlayer.
    if (float.IsNaN(lastPlayerPos.x) || float.IsNaN(lastPlayerPos.y))
    {
      lastPlayerPos = Vector3.zero;
    }

    // Determine the desired new position, using the magnitude of the old zoom to provide space for last location velocity
    Vector3 newPosition = reciever.position + portalToPlayer - new Vector3(lastPlayerPos.x, lastPlayerPos.y, 0);

    // Teleport to the new position
    cameraController.TeleportTo(newPosition, lastZoom, true);

    gameManager.workspaceController.WorkspaceChanged(workspace, false);
  }

  private void OnTriggerEnter(Collider collider)
  {
    if (collider.CompareTag("Player"))
    {
      playerIsOverlapping = true;
    }
  }

  private void OnTriggerStay(Collider other)
  {
    // Any collider staying inside triggers this, not only the player.
    SetPortalScale(true);
  }

  void OnTriggerExit(Collider collider)
  {
    if (collider.CompareTag("Player"))
    {
      playerIsOverlapping = false;
    }
  }
}

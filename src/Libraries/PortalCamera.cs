/*
 * Places this portal's view camera each physics step at this portal's position plus the player
 * camera's offset from the other portal, less the workspace's stored camera position.
 * SetPortalParallax chooses the camera to follow: the main camera controller when the portal's
 * previous workspace is current, otherwise the portal camera of the parent workspace's portal.
 */
using UnityEngine;

public class PortalCamera : MonoBehaviour
{
  public Transform playerCamera;

  public Transform portal;
  public Transform otherPortal;

  [SerializeField] private PortalEntity portalEntity;

  private GameManager gameManager;
  private Transform player;

  void Start()
  {
    gameManager = FindFirstObjectByType<GameManager>();
    // Find main player tag
    player = GameObject.FindGameObjectWithTag("Player").transform;
  }

  void FixedUpdate()
  {
    if (playerCamera == null)
    {
      return;
    }

    // Example: player camera (5,0,-10), other portal (2,0,0), stored position (1,0,0) give an
    // offset of (2,0,-10).
    Vector3 positionOffset = playerCamera.position - otherPortal.position - portalEntity.workspaceEntity.lastCameraPosition;

    transform.position = portal.position + positionOffset;
  }

  public void SetPortalParallax()
  {
    if (portalEntity.previousWorkspace.workspaceId == gameManager.workspaceController.currentWorkspace.workspaceId)
    {
      if (playerCamera != gameManager.cameraController.transform)
      {
        playerCamera = gameManager.cameraController.transform;
      }
    }
    else
    {
      if (portalEntity.previousWorkspace.name != "MainWorkspace" && playerCamera != portalEntity.transform.parent.GetComponent<WorkspaceEntity>().portalEntity.portalCamera.transform)
      {
        playerCamera = portalEntity.transform.parent.GetComponent<WorkspaceEntity>().portalEntity.portalCamera.transform;
      }
    }
  }
}

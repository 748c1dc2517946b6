/*
 * Groups one portal's references: view camera, render surface, enter and exit trigger objects, and
 * the workspace it opens into plus the previous one.
 */
using UnityEngine;

public class PortalEntity : MonoBehaviour
{
  public PortalCamera portalCamera;
  public MeshRenderer portalRenderer;
  public GameObject portalEnterCollider;
  public GameObject portalExitCollider;
  public WorkspaceEntity workspaceEntity;
  public WorkspaceEntity previousWorkspace;

  public WindowEntity windowEntity;
  GameManager gameManager;

  public void Start()
  {
    gameManager = FindFirstObjectByType<GameManager>();
  }
}

/*
 * On Start, gives the portal camera a new render texture sized to the main display and shows it on
 * the first material of the portal surface. Awake needs a PortalEntity on the same object.
 */
using UnityEngine;

public class PortalTextureSetup : MonoBehaviour
{
  PortalEntity portalEntity;
  Camera portalCamera;

  MeshRenderer rendererPlane;

  void Awake()
  {
    portalEntity = GetComponent<PortalEntity>();
    portalCamera = portalEntity.portalCamera.GetComponent<Camera>();
    rendererPlane = portalEntity.portalRenderer.GetComponent<MeshRenderer>();
  }

  void Start()
  {
    if (portalCamera.targetTexture != null)
    {
      // The old target texture is released before a new one replaces it.
      portalCamera.targetTexture.Release();
    }
    portalCamera.targetTexture = new RenderTexture(Display.main.systemWidth, Display.main.systemHeight, 24);
    rendererPlane.materials[0].mainTexture = portalCamera.targetTexture;
  }
}

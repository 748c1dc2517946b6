/*
 * Gathers references to the game manager and to the sibling persistence controllers in one place.
 */
using UnityEngine;

public class PersistencyManager : MonoBehaviour
{
    public GameManager gameManager;
    public QueueHttpController queueHttpController;
    public SaveWindowController saveWindowController;
    public LoadWindowController loadWindowController;
    public LoadWorkspaceController loadWorkspaceController;
    public CreateWorkspaceController createWorkspaceController;
    public DeleteWorkspaceController deleteWorkspaceController;

    /// <summary>
    /// Other components read these references in Start, which Unity runs after Awake. If no object
    /// is tagged "GameManager", FindWithTag returns null and the GetComponent call throws.
    /// </summary>
    private void Awake()
    {
        gameManager = GameObject.FindWithTag("GameManager").GetComponent<GameManager>();
        queueHttpController = GetComponent<QueueHttpController>();
        saveWindowController = GetComponent<SaveWindowController>();
        loadWindowController = GetComponent<LoadWindowController>();
        loadWorkspaceController = GetComponent<LoadWorkspaceController>();
        createWorkspaceController = GetComponent<CreateWorkspaceController>();
        deleteWorkspaceController = GetComponent<DeleteWorkspaceController>();
    }
}

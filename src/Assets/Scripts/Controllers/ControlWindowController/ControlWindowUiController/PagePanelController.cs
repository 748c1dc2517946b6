/*
 * Shows one tutorial page by highlighting its button, swapping the preview gif and playing the
 * page's window video and, when one is given, a trackpad video. Both players stream files from
 * StreamingAssets into render textures, are prepared in a coroutine and start once ready. A page
 * without a trackpad video stops that player and shows a static image instead.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public class PagePanelController : MonoBehaviour
{
    [System.Serializable]
    public struct VideoEntry
    {
        public string windowVideoFile;
        public string trackpadVideoFile;
    }

    public Sprite[] buttonStatus;
    public Button[] xyzButtons;
    public Image gif;
    public Image trackpadImage;
    public Sprite[] gifs;
    public RawImage trackpadRawImage;

    [Header("Video Players")]
    public VideoPlayer windowVideoPlayer;
    public VideoPlayer trackpadVideoPlayer;

    /// <summary>
    /// Last selected page; CategoryPanelController re-selects it when this panel's category is
    /// chosen again.
    /// </summary>
    public int lastButtonIndex;
    TutorialPanelController tutorialPanelController;

    public VideoEntry[] videos;
    /// <summary>
    /// Saved in Awake because the path without a trackpad video sets the player's targetTexture to
    /// null; it is reassigned before the player plays again.
    /// </summary>
    RenderTexture trackpadTexture;

    void Awake()
    {
        trackpadTexture = trackpadVideoPlayer.targetTexture;
        tutorialPanelController = transform.parent.GetComponent<TutorialPanelController>();
        SetButtonStatus(0);
    }

    /// <summary>
    /// buttonIndex must be valid for xyzButtons, gifs and videos; buttonStatus[0] is the idle
    /// sprite and buttonStatus[1] the selected one.
    /// </summary>
    public void SetButtonStatus(int buttonIndex)
    {
        for (int i = 0; i < xyzButtons.Length; i++)
        {
            xyzButtons[i].image.sprite = buttonStatus[0];
        }

        xyzButtons[buttonIndex].image.sprite = buttonStatus[1];
        gif.sprite = gifs[buttonIndex];
        lastButtonIndex = buttonIndex;

        SetVideoPlayer(buttonIndex);
    }

    public void SetVideoPlayer(int buttonIndex)
    {
        var entry = videos[buttonIndex];

        SetupPlayer(windowVideoPlayer, entry.windowVideoFile);
        StartCoroutine(PlayPrepared(windowVideoPlayer));

        string trackpadVideo = entry.trackpadVideoFile;
        if (!string.IsNullOrEmpty(trackpadVideo))
        {
            trackpadImage?.gameObject.SetActive(false);
            trackpadRawImage?.gameObject.SetActive(true);

            SetupPlayer(trackpadVideoPlayer, trackpadVideo);
            trackpadVideoPlayer.targetTexture = trackpadTexture;
            StartCoroutine(PlayPrepared(trackpadVideoPlayer));
        }
        else
        {
            trackpadVideoPlayer.Stop();
            trackpadVideoPlayer.targetTexture = null;

            // The raw image is toggled only when a static image is assigned.
            if(trackpadImage != null)
            {
                trackpadImage.gameObject.SetActive(true);
                trackpadRawImage.gameObject.SetActive(false);
            }
        }      
    }

    IEnumerator PlayPrepared(VideoPlayer vp)
    {
        vp.Prepare();
        while (!vp.isPrepared)
            yield return null;
        // Waits one more frame after preparation before calling Play.
        yield return null;
        vp.Play();
    }

    void SetupPlayer(VideoPlayer vp, string filename)
    {
        // Stops first so a clip already playing is replaced; audio output is turned off.
        vp.Stop();
        vp.source = VideoSource.Url;
        vp.renderMode = VideoRenderMode.RenderTexture;
        vp.audioOutputMode = VideoAudioOutputMode.None;
        vp.url = Path.Combine(Application.streamingAssetsPath, filename);
    }
}

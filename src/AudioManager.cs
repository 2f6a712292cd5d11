/*
 * Plays UI sounds for the facade from clips under Resources/AudioClip. The constructor takes the
 * AudioSource on the object named "Canvas", so a Canvas must exist when GameFacade.Start runs.
 * Named clicks either use that shared UI source at half volume or play a named clip on a source
 * the caller supplies.
 */
using UnityEngine;

public class AudioManager : IManager
{
    private AudioSource audioSource;
    private GameFacade gameFacade;
    AudioSource uiAudioSource;
    public AudioManager(GameFacade facade, AudioSource uiAudioSource)
    {
        gameFacade = facade;
        // The uiAudioSource parameter is not stored; the Canvas component is used instead.
        this.uiAudioSource = GameObject.Find("Canvas").transform.GetComponent<AudioSource>();
    }

    public void OnInit()
    {
    }
    public void Update()
    {
    }
    public void PlayAudio()
    {
        uiAudioSource.clip = Resources.Load<AudioClip>("AudioClip/" + "click");
        uiAudioSource.volume = 0.5f;
        uiAudioSource.Play();
    }
    public void PlayAudio(string BtnName, AudioSource audioSource)
    {
        // A null name clears the clip on the passed source and plays nothing, so the source must
        // not be null in that case.
        if (BtnName == null)
        {
            audioSource.clip = null;
            return;
        }
        if (BtnName.Equals("Close(Clone)") || BtnName.Equals("click") || (BtnName == null && audioSource == null))
        {
            uiAudioSource.clip = Resources.Load<AudioClip>("AudioClip/" + "click");
            uiAudioSource.volume = 0.5f;
            uiAudioSource.Play();
        }
        else
        {
            // Any other name loads the clip of that name and plays it at the source's current
            // volume.
            audioSource.clip = Resources.Load<AudioClip>("AudioClip/" + BtnName);
            audioSource.Play();
        }
    }
}

/*
 * Plays the send or incoming clip on one shared AudioSource. Starting either clip replaces
 * whatever was playing.
 */
using UnityEngine;

public class Sounds : MonoBehaviour
{
    public AudioClip sendAudio;
    public AudioClip incommingAudio;
    public AudioSource audioSource;

    public void PlaySend()
    {
        audioSource.clip = sendAudio;
        audioSource.Play();
    }
    public void PlayIncoming()
    {
        audioSource.clip = incommingAudio;
        audioSource.Play();
    }

}

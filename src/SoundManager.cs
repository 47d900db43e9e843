/*
 * Keeps one scene SoundManager, found lazily, which gives a transform a child "VoiceAudio"
 * AudioSource, creating or reusing it, and copies voice settings onto it from a template source.
 */
using UnityEngine;

public class SoundManager : MonoBehaviour
{
    public static SoundManager instance
    {
        get
        {
            // The scene search repeats on every access while no SoundManager exists, and returns
            // null in that case.
            if (_instance == null)
            {
                _instance = FindObjectOfType(typeof(SoundManager)) as SoundManager;
            }
            return _instance;
        }
    }

    private static SoundManager _instance;

    /// <summary>
    /// This template must be assigned, or UpdateVoiceAudio throws when it copies settings.
    /// </summary>
    public AudioSource voiceAudioSettings;
    public AudioSource UpdateVoiceAudio(Transform t)
    {
        Transform voice = t.FindChild("VoiceAudio");
        AudioSource ret;
        if (voice == null)
        {
            GameObject VAO = new GameObject();
            VAO.name = "VoiceAudio";

            ret = VAO.AddComponent<AudioSource>();
            // The child is reset to its parent's origin so the voice plays from t's position.
            VAO.transform.parent = t;
            VAO.transform.localPosition = Vector3.zero;
            VAO.transform.localRotation = Quaternion.identity;

        }
        else
        {
            ret = voice.GetComponent<AudioSource>();
            // An existing child without a source gets one added instead of returning null.
            if (ret == null)
            {
                ret = voice.gameObject.AddComponent<AudioSource>();
            }
        }

        // Settings are copied on every call, so calling again picks up template changes; the clip
        // and playback state are left untouched.
        ret.volume = voiceAudioSettings.volume;
        ret.panLevel = voiceAudioSettings.panLevel;
        ret.ignoreListenerVolume = voiceAudioSettings.ignoreListenerVolume;
        ret.bypassEffects = voiceAudioSettings.bypassEffects;
        ret.dopplerLevel = voiceAudioSettings.dopplerLevel;
        ret.spread = voiceAudioSettings.spread;
        ret.priority = voiceAudioSettings.priority;
        ret.minDistance = voiceAudioSettings.minDistance;
        ret.maxDistance = voiceAudioSettings.maxDistance;
        ret.pan = voiceAudioSettings.pan;
        ret.rolloffMode = voiceAudioSettings.rolloffMode;

        return ret;
    }
}

/*
 * Plays music and sound effects through four AudioSources: looping music on one, one-shots on a
 * second, a single looping effect on a third, and a timed effect that fades out on a fourth. Awake
 * sets the static instance, the loop flags and the mute state read from PlayerPrefs. Setting
 * SfxEnable or MusicEnable writes the preference and mutes the matching sources at once. Fading to
 * in-game music lowers the current track over one unscaled second, then starts the new clip at
 * full volume.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Plays the music (menu and in-game, looped) and the sound effects (one-shots, one looped
/// effect such as footsteps, and effects that fade out). Music and sound can be switched off; the
/// choice is kept in the player's preferences.
/// </summary>
public class AudioManager : MonoBehaviour
{
    public enum ESfxId
    {
        Jump,
        AttackNormal,
        Hurt,
        Captured,
        Pushed,
        AttackFromRoof,
        KingDie
    }

    private const string SFX_PREF = "SfxEnable";
    private const string MUSIC_PREF = "MusicEnable";
    private const float MUSIC_FADE_TIME = 1f;

    public static AudioManager instance;

    [SerializeField]
    private AudioSource musicSource;
    [SerializeField]
    private AudioSource sfxSource;
    [SerializeField]
    private AudioSource loopSource;
    [SerializeField]
    private AudioSource fadeSource;
    [SerializeField]
    private AudioClip menuMusic;
    [SerializeField]
    private AudioClip ingameMusic;
    [SerializeField]
    private float musicVolume = 1f;

    public bool SfxEnable
    {
        // A missing preference reads as 1, so sound is on until the player turns it off.
        get { return PlayerPrefs.GetInt(SFX_PREF, 1) == 1; }
        set
        {
            PlayerPrefs.SetInt(SFX_PREF, value ? 1 : 0);
            // One flag mutes all three effect sources; music has its own flag.
            sfxSource.mute = loopSource.mute = fadeSource.mute = !value;
        }
    }

    public bool MusicEnable
    {
        get { return PlayerPrefs.GetInt(MUSIC_PREF, 1) == 1; }
        set
        {
            PlayerPrefs.SetInt(MUSIC_PREF, value ? 1 : 0);
            musicSource.mute = !value;
        }
    }

    private void Awake()
    {
        instance = this;
        // Only music and the loop source repeat; the fade source is stopped by FadeOutSingle
        // instead.
        musicSource.loop = loopSource.loop = true;
        sfxSource.mute = loopSource.mute = fadeSource.mute = !SfxEnable;
        musicSource.mute = !MusicEnable;
    }

    public void PlayMenuMusic()
    {
        PlayMusic(menuMusic);
    }

    public void PlayIngameMusic()
    {
        PlayMusic(ingameMusic);
    }

    public void FadeToIngameMusic()
    {
        // Stopping before starting keeps two fades from running at once. A coroutine can be
        // stopped by name only if it was started by name, so it is started here with the string
        // form.
        StopCoroutine("FadeMusicTo");
        StartCoroutine("FadeMusicTo", ingameMusic);
    }

    public void StopIngameMusic()
    {
        if (musicSource.clip == ingameMusic)
        {
            musicSource.Stop();
        }
    }

    private void PlayMusic(AudioClip clip)
    {
        // Stopping a running fade here keeps it from later lowering the volume or swapping the
        // clip again.
        StopCoroutine("FadeMusicTo");
        musicSource.volume = musicVolume;
        musicSource.clip = clip;
        musicSource.Play();
    }

    private IEnumerator FadeMusicTo(AudioClip clip)
    {
        // Unscaled time lets the fade run even when Time.timeScale is 0; for example, halfway
        // through (t = 0.5) the volume is musicVolume * 0.5.
        for (float t = 0; t < MUSIC_FADE_TIME; t += Time.unscaledDeltaTime)
        {
            musicSource.volume = musicVolume * (1 - t / MUSIC_FADE_TIME);
            yield return null;
        }
        PlayMusic(clip);
    }

    public void PlaySingle(AudioClip clip, float volume = 1f, float pitch = 1f)
    {
        sfxSource.pitch = pitch;
        sfxSource.PlayOneShot(clip, volume);
    }

    /// <summary>
    /// Loops one effect (footsteps) until StopPlaying.
    /// </summary>
    public void PlayLooped(AudioClip clip, float pitch)
    {
        loopSource.clip = clip;
        loopSource.pitch = pitch;
        loopSource.Play();
    }

    public void StopPlaying()
    {
        loopSource.Stop();
    }

    /// <summary>
    /// Plays an effect at a volume for a time, then fades it out.
    /// </summary>
    public void PlaySingleWithFadeOut(AudioClip clip, float duration, float fadeDuration, float volume)
    {
        StopCoroutine("FadeOutSingle");
        fadeSource.clip = clip;
        fadeSource.volume = volume;
        fadeSource.Play();
        StartCoroutine(FadeOutSingle(duration, fadeDuration, volume));
    }

    private IEnumerator FadeOutSingle(float duration, float fadeDuration, float volume)
    {
        yield return new WaitForSeconds(duration);
        // Scaled time is used here, as in WaitForSeconds; with volume 0.8 and fadeDuration 2, the
        // volume is 0.4 at t = 1.
        for (float t = 0; t < fadeDuration; t += Time.deltaTime)
        {
            fadeSource.volume = volume * (1 - t / fadeDuration);
            yield return null;
        }
        fadeSource.Stop();
    }

    public void PauseSounds()
    {
        // Only the looping and fading effects pause; music and one-shots already playing go on.
        loopSource.Pause();
        fadeSource.Pause();
    }

    public void ResumeSounds()
    {
        loopSource.UnPause();
        fadeSource.UnPause();
    }
}

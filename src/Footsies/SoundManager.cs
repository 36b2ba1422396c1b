using UnityEngine;

namespace Footsies
{
    public enum SEType
    {
        MenuSelect1,
        MenuSelect2,
    }

    public enum BGMType
    {
        Main,
        FightStart,
    }

    /// <summary>
    /// Plays the music and the sound effects, and keeps both volumes, saved in PlayerPrefs.
    /// Music plays on one looping source, so a new track replaces the old one. playSE also uses a
    /// single source, so an effect cuts off the previous one, while playMultipleSE lets effects
    /// overlap.
    /// </summary>
    public class SoundManager : Singleton<SoundManager>
    {
        public static readonly string OPTION_BGM_VOLUME = "OPTION_BGM_VOLUME";
        public static readonly string OPTION_SE_VOLUME = "OPTION_SE_VOLUME";

        /// <summary>
        /// Volumes are fractions 0..1 changed in steps of 0.1, so the option menu shows 0% to 100%
        /// in steps of 10%.
        /// </summary>
        static readonly float VOLUME_STEP = 0.1f;
        static readonly float VOLUME_DEFAULT = 0.5f;

        /// <summary>
        /// Clips indexed by BGMType and SEType. A type without a clip plays nothing.
        /// </summary>
        [SerializeField] AudioClip[] bgmClips = new AudioClip[0];
        [SerializeField] AudioClip[] seClips = new AudioClip[0];

        AudioSource bgmSource;
        AudioSource seSource;

        public float bgmVolume { get; private set; } = VOLUME_DEFAULT;
        public float seVolume { get; private set; } = VOLUME_DEFAULT;

        void Awake()
        {
            SetupSources();
        }

        /// <summary>
        /// Runs from Awake, or from the first play call if that comes before Awake (a manager on an
        /// inactive object is already registered as the instance).
        /// </summary>
        void SetupSources()
        {
            if (bgmSource != null)
            {
                return;
            }

            bgmSource = gameObject.AddComponent<AudioSource>();
            bgmSource.loop = true;
            seSource = gameObject.AddComponent<AudioSource>();

            bgmVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(OPTION_BGM_VOLUME, VOLUME_DEFAULT));
            seVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(OPTION_SE_VOLUME, VOLUME_DEFAULT));
            bgmSource.volume = bgmVolume;
            seSource.volume = seVolume;
        }

        /// <summary>
        /// The track already playing is left running, so returning to a menu does not restart it.
        /// </summary>
        public void playBGM(BGMType type)
        {
            SetupSources();

            AudioClip clip = GetClip(bgmClips, (int)type);
            if (clip == null)
            {
                return;
            }
            if (bgmSource.isPlaying && bgmSource.clip == clip)
            {
                return;
            }

            bgmSource.Stop();
            bgmSource.clip = clip;
            bgmSource.Play();
        }

        public void playSE(SEType type)
        {
            SetupSources();

            AudioClip clip = GetClip(seClips, (int)type);
            if (clip == null)
            {
                return;
            }

            seSource.Stop();
            seSource.clip = clip;
            seSource.Play();
        }

        public void playMultipleSE(AudioClip clip)
        {
            SetupSources();

            if (clip == null)
            {
                return;
            }

            seSource.PlayOneShot(clip);
        }

        public void changeBGMValue(bool isIncrease)
        {
            SetupSources();

            bgmVolume = StepVolume(bgmVolume, isIncrease);
            bgmSource.volume = bgmVolume;
            PlayerPrefs.SetFloat(OPTION_BGM_VOLUME, bgmVolume);
        }

        public void changeSEValue(bool isIncrease)
        {
            SetupSources();

            seVolume = StepVolume(seVolume, isIncrease);
            seSource.volume = seVolume;
            PlayerPrefs.SetFloat(OPTION_SE_VOLUME, seVolume);
        }

        /// <summary>
        /// One step up or down, kept inside 0..1. The result is snapped to the step grid so
        /// repeated steps do not drift.
        /// </summary>
        static float StepVolume(float volume, bool isIncrease)
        {
            float steps = Mathf.Round(volume / VOLUME_STEP) + (isIncrease ? 1 : -1);
            return Mathf.Clamp01(steps * VOLUME_STEP);
        }

        static AudioClip GetClip(AudioClip[] clips, int index)
        {
            if (clips == null || index < 0 || index >= clips.Length)
            {
                return null;
            }
            return clips[index];
        }
    }
}

using System.Collections;
using UnityEngine;

/// <summary>
/// Plays the music (one looping track per TypeSound, the clip Resources/Music/&lt;type&gt;) and
/// controls the sound effects: their volume is the listener volume, which the music ignores, and
/// they can be stopped and blocked (disabledSfxSounds) while a screen changes. Volumes follow the
/// game options (0 to 10).
/// </summary>
public class IgAudioManager : IgSingletonMonoBehaviourAuto<IgAudioManager>
{
	public enum TypeSound
	{
		Mission,
		Menu,
	}

	public const string MusicFolder = "Music/";
	const float fadeTime = 1f;

	public bool disabledSfxSounds { get; private set; }

	AudioSource musicSource;
	float fade = 1f;

	AudioSource music
	{
		get
		{
			if (musicSource == null)
			{
				musicSource = gameObject.AddComponent<AudioSource>();
				musicSource.loop = true;
				musicSource.playOnAwake = false;
				musicSource.ignoreListenerVolume = true;
			}
			return musicSource;
		}
	}

	public bool isPlaying
	{
		get { return musicSource != null && musicSource.isPlaying; }
	}

	public override bool Awake()
	{
		if (!base.Awake())
			return false;
		Util.DontDestroyOnLoad(gameObject);
		IgSingletonClassic<IgGameOptions>.i.OnChangeOptions += ApplyVolume;
		return true;
	}

	public void Start()
	{
		ApplyVolume();
	}

	public override void OnDestroy()
	{
		if (IgSingletonClassic<IgGameOptions>.isInstantiated)
			IgSingletonClassic<IgGameOptions>.i.OnChangeOptions -= ApplyVolume;
		base.OnDestroy();
	}

	void ApplyVolume()
	{
		ApplyMusicVolume();
		setSfxVolume(IgSingletonClassic<IgGameOptions>.i.sfxVolume);
	}

	void ApplyMusicVolume()
	{
		var options = IgSingletonClassic<IgGameOptions>.i;
		music.volume = fade * options.musicVolume / options.musicVolumeMax;
	}

	public void Play(TypeSound type)
	{
		Play(type, true);
	}

	/// <summary>
	/// Starts the track of type from its beginning, fading in or at full volume at once.
	/// </summary>
	public void Play(TypeSound type, bool fadeIn)
	{
		StopAllCoroutines();
		music.clip = Resources.Load<AudioClip>(MusicFolder + type);
		music.Play();
		if (fadeIn)
			StartCoroutine(Fade(0f, 1f));
		else
		{
			fade = 1f;
			ApplyMusicVolume();
		}
	}

	public void StopManager()
	{
		StopAllCoroutines();
		music.Stop();
	}

	/// <summary>
	/// Fades the music out while a level loads and starts the track of type once it is loaded.
	/// </summary>
	public void LoadingSceneMusic(IgProgress loading, TypeSound type)
	{
		StopAllCoroutines();
		StartCoroutine(LoadingSceneMusicImpl(loading, type));
	}

	IEnumerator LoadingSceneMusicImpl(IgProgress loading, TypeSound type)
	{
		yield return StartCoroutine(Fade(fade, 0f));
		music.Stop();
		while (loading != null && !loading.isDone)
			yield return null;
		Play(type);
	}

	IEnumerator Fade(float from, float to)
	{
		for (float t = 0f; t < fadeTime; t += Time.unscaledDeltaTime)
		{
			fade = Mathf.Lerp(from, to, t / fadeTime);
			ApplyMusicVolume();
			yield return null;
		}
		fade = to;
		ApplyMusicVolume();
	}

	/// <summary>
	/// Sound effects volume, 0 to 10 as in the options.
	/// </summary>
	public void setSfxVolume(int volume)
	{
		AudioListener.volume = (float)volume / IgSingletonClassic<IgGameOptions>.i.sfxVolumeMax;
	}

	/// <summary>
	/// Stops every sound effect playing and blocks new ones until EnableSfxSounds.
	/// </summary>
	public void StopSfxSounds()
	{
		disabledSfxSounds = true;
		foreach (AudioSource source in FindObjectsOfType(typeof(AudioSource)))
		{
			if (source != musicSource)
				source.Stop();
		}
	}

	public void EnableSfxSounds()
	{
		disabledSfxSounds = false;
	}
}

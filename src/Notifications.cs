/*
 * Shows stacked pop-up cards in the bottom-right corner for unlocks and for progress, each with a
 * sound. The static Show checks the config and tries to merge the note into an on-screen card or a
 * queued note with the same title. If nothing matches, it queues the note, up to 12. On each
 * Update, the single instance turns queued notes into cards while fewer than five are still
 * holding, and Animate slides, fades, stacks and recycles them. Sounds load once, asynchronously,
 * into a static array in ClipNames order. Bind must run before Show or Update, because both read
 * its config entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BoxInfo;

internal class Notifications : MonoBehaviour
{
	/// <summary>
	/// A queued request. Replace and Progress let a later call with the same title update it in
	/// place instead of adding another pop-up.
	/// </summary>
	private class Note
	{
		public string Header;

		public string Title;

		public string Body;

		public int Rarity;

		public bool Progress;

		public bool Quiet;

		public bool Replace;
	}

	/// <summary>
	/// A pooled on-screen panel. ShownAt and HoldFor define its timeline: it slides in for InTime,
	/// holds for HoldFor, then fades for OutTime.
	/// </summary>
	private class Card
	{
		public Note Note;

		public RectTransform Panel;

		public CanvasGroup Group;

		public TextMeshProUGUI Header;

		public TextMeshProUGUI Title;

		public TextMeshProUGUI Body;

		public float ShownAt;

		public float HoldFor;

		public float Height;

		/// <summary>
		/// NaN means the card has no position yet, so the first Animate snaps it to its slot
		/// instead of easing there.
		/// </summary>
		public float Y = float.NaN;
	}

	internal static ConfigEntry<bool> On;

	internal static ConfigEntry<float> Seconds;

	internal static ConfigEntry<float> Scale;

	internal static ConfigEntry<float> RightGap;

	internal static ConfigEntry<float> BottomGap;

	internal static ConfigEntry<KeyCode> TestKey;

	internal static ConfigEntry<bool> SoundOn;

	internal static ConfigEntry<float> Volume;

	internal static ConfigEntry<bool> GameVolume;

	internal static ConfigEntry<bool> ProgressOn;

	internal static ConfigEntry<float> ProgressSeconds;

	/// <summary>
	/// Set in Awake. Until then Show can only queue, because the card lookups through it yield
	/// null.
	/// </summary>
	private static Notifications instance;

	/// <summary>
	/// Only cards that are not yet leaving count, so fading cards can briefly push the total above
	/// five.
	/// </summary>
	private const int MaxOnScreen = 5;

	private const float InTime = 0.35f;

	private const float OutTime = 0.6f;

	private const float Spacing = 8f;

	private GameObject root;

	private TMP_FontAsset font;

	private readonly List<Card> cards = [];

	/// <summary>
	/// Animate deactivates expired cards and pushes them here, and NewCard pops them before
	/// building new objects.
	/// </summary>
	private readonly Stack<Card> spare = [];

	internal static string SoundsFolder;

	private static bool soundsLoaded;

	private AudioSource source;

	/// <summary>
	/// Order matters: indices 0 to 3 are the reward sounds chosen by rarity in PlaySound, and 4 to
	/// 6 are the progress sounds.
	/// </summary>
	internal static readonly string[] ClipNames = ["cosmetic shop screen cosmetic reward common", "cosmetic shop screen cosmetic reward uncommon", "cosmetic shop screen cosmetic reward rare", "cosmetic shop screen cosmetic reward ultrarare", "tricycle glitch in01", "tricycle glitch in02", "tricycle glitch in03"];

	private static readonly AudioClip[] Clips = new AudioClip[ClipNames.Length];

	/// <summary>
	/// Starts far in the past so the first progress sound is never throttled.
	/// </summary>
	private float lastProgressSound = -99f;

	/// <summary>
	/// Static so notes can be queued before the component exists.
	/// </summary>
	private static readonly List<Note> Waiting = [];

	internal static void Bind(ConfigFile cfg)
	{
		On = cfg.Bind("Notifications", "Enabled", defaultValue: true, "Show a pop-up in the bottom right when you earn a badge or master an ability.");
		Seconds = cfg.Bind("Notifications", "Seconds On Screen", 6f, new ConfigDescription("How long each pop-up stays (longer text stays a bit longer).", new AcceptableValueRange<float>(2f, 20f)));
		Scale = cfg.Bind("Notifications", "Size", 1f, new ConfigDescription("Size of the pop-up.", new AcceptableValueRange<float>(0.5f, 2f)));
		RightGap = cfg.Bind("Notifications", "Gap From Right", 143f, new ConfigDescription("Pixels from the right edge (at 1080p).", new AcceptableValueRange<float>(0f, 1500f)));
		BottomGap = cfg.Bind("Notifications", "Gap From Bottom", 58f, new ConfigDescription("Pixels from the bottom edge (at 1080p).", new AcceptableValueRange<float>(0f, 900f)));
		TestKey = cfg.Bind("Notifications", "Test Key", KeyCode.None, "Press to show a sample pop-up (to check size and position). None = off.");
		SoundOn = cfg.Bind("Notifications", "Play Sound", defaultValue: true, "Play a sound with each pop-up: the reward sound for the rarity when you unlock something, a glitch sound for progress.");
		Volume = cfg.Bind("Notifications", "Sound Volume", 0.8f, new ConfigDescription("Volume of that sound.", new AcceptableValueRange<float>(0f, 1f)));
		GameVolume = cfg.Bind("Notifications", "Follow Game Sound Volume", defaultValue: false, "On = the reward sound goes through the game's sound volume slider. Off = always plays at Sound Volume.");
		ProgressOn = cfg.Bind("Notifications", "Show Progress", defaultValue: true, "Also pop up when you get closer to a badge or an ability's mastery (\"Badge progress / Hunter / 12/25\"), with a short glitch sound.");
		ProgressSeconds = cfg.Bind("Notifications", "Progress Seconds On Screen", 3f, new ConfigDescription("How long progress pop-ups stay.", new AcceptableValueRange<float>(1f, 15f)));
	}

	internal static void Show(string headerText, string titleText, string bodyText, int rarity, bool progress = false, bool quiet = false, bool replace = false)
	{
		if (!On.Value || string.IsNullOrEmpty(titleText))
		{
			return;
		}
		if (progress && !ProgressOn.Value)
		{
			return;
		}
		Note note = new Note
		{
			Header = headerText,
			Title = titleText,
			Body = bodyText,
			Rarity = rarity,
			Progress = progress,
			Quiet = quiet,
			Replace = replace
		};
		if (replace)
		{
			// Cards that are already fading are skipped, so a replace note queues a fresh card
			// instead of reviving one that is leaving.
			Card card = instance?.cards.Find(c => c.Note.Replace && c.Note.Title == titleText && !Leaving(c));
			if (card != null)
			{
				instance.Refresh(card, note);
				return;
			}
			// Only Body and Header are copied, so the queued note keeps its own rarity, Quiet and
			// other flags.
			Note queued = Waiting.Find(w => w.Replace && w.Title == titleText);
			if (queued != null)
			{
				queued.Body = bodyText;
				queued.Header = headerText;
				return;
			}
		}
		if (progress)
		{
			// Unlike the replace search, this also matches fading cards, so Refresh brings a
			// leaving progress card back to full view.
			Card card = instance?.cards.Find(c => c.Note.Progress && c.Note.Title == titleText);
			if (card != null)
			{
				instance.Refresh(card, note);
				return;
			}
			Note queued = Waiting.Find(w => w.Progress && w.Title == titleText);
			if (queued != null)
			{
				queued.Body = bodyText;
				queued.Header = headerText;
				return;
			}
		}
		else
		{
			// A final, non-progress note drops queued progress for the same title. It also zeroes
			// HoldFor on shown progress cards, so they start fading once their slide-in ends.
			Waiting.RemoveAll(w => w.Progress && w.Title == titleText);
			if (instance != null)
			{
				foreach (Card card in instance.cards)
				{
					if (card.Note.Progress && card.Note.Title == titleText)
					{
						card.HoldFor = 0f;
					}
				}
			}
		}
		// Notes past 12 queued are dropped silently.
		if (Waiting.Count < 12)
		{
			Waiting.Add(note);
		}
	}

	private void Awake()
	{
		instance = this;
	}

	private void Start()
	{
		LoadSounds();
	}

	private void Update()
	{
		try
		{
			if (TestKey.Value != KeyCode.None && Input.GetKeyDown(TestKey.Value))
			{
				Show("Badge unlocked", "Monster Mauler", "Kill every type of monster in the game. Unlocks the 'Apex' ability.", 3);
			}
		}
		catch
		{
		}
		// The note is removed before Begin runs, so a note that throws is logged and discarded
		// rather than retried every frame.
		while (Waiting.Count > 0 && cards.Count(c => !Leaving(c)) < MaxOnScreen)
		{
			Note note = Waiting[0];
			Waiting.RemoveAt(0);
			try
			{
				Begin(note);
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("Notification failed: " + ex.Message);
			}
		}
		if (cards.Count > 0)
		{
			Animate();
		}
	}

	/// <summary>
	/// True once the hold has ended. For example, with HoldFor 6 a card starts leaving 6.35 s after
	/// ShownAt.
	/// </summary>
	private static bool Leaving(Card c)
	{
		return Time.unscaledTime - c.ShownAt > InTime + c.HoldFor;
	}

	/// <summary>
	/// matchWidthOrHeight 1 scales by screen height only, so the 1080p pixel gaps keep their
	/// proportion at other resolutions.
	/// </summary>
	private void Build()
	{
		root = new GameObject("BoxInfo Notifications");
		Object.DontDestroyOnLoad(root);
		Canvas canvas = root.AddComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		canvas.sortingOrder = 1000;
		CanvasScaler scaler = root.AddComponent<CanvasScaler>();
		scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		scaler.referenceResolution = new Vector2(1920f, 1080f);
		scaler.matchWidthOrHeight = 1f;
	}

	/// <summary>
	/// Reused cards get Y reset so they snap into their new slot rather than gliding from where
	/// they last were. New panels are anchored and pivoted at the bottom-right, so anchoredPosition
	/// is measured from that corner.
	/// </summary>
	private Card NewCard()
	{
		if (spare.Count > 0)
		{
			Card reused = spare.Pop();
			reused.Panel.gameObject.SetActive(true);
			reused.Y = float.NaN;
			return reused;
		}
		Card card = new Card();
		GameObject go = new GameObject("Notification", typeof(RectTransform));
		go.transform.SetParent(root.transform, worldPositionStays: false);
		card.Panel = (RectTransform)go.transform;
		card.Panel.anchorMin = card.Panel.anchorMax = new Vector2(1f, 0f);
		card.Panel.pivot = new Vector2(1f, 0f);
		Image image = go.AddComponent<Image>();
		image.color = new Color(0f, 0f, 0f, 0.62f);
		image.raycastTarget = false;
		card.Group = go.AddComponent<CanvasGroup>();
		card.Group.blocksRaycasts = false;
		card.Group.interactable = false;
		card.Header = Text(card.Panel, "Header", 28f, new Color(0.95f, 0.95f, 0.95f));
		card.Title = Text(card.Panel, "Title", 52f, Color.white);
		card.Title.fontStyle = FontStyles.UpperCase;
		card.Body = Text(card.Panel, "Body", 22f, new Color(0.9f, 0.9f, 0.9f));
		return card;
	}

	/// <summary>
	/// Text is anchored and pivoted top-left, so the y values Place receives are zero or negative,
	/// measured down from the panel's top.
	/// </summary>
	private static TextMeshProUGUI Text(RectTransform parent, string name, float size, Color color)
	{
		GameObject go = new GameObject(name, typeof(RectTransform));
		go.transform.SetParent(parent, worldPositionStays: false);
		TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
		t.fontSize = size;
		t.color = color;
		t.raycastTarget = false;
		t.alignment = TextAlignmentOptions.TopLeft;
		t.enableWordWrapping = true;
		t.overflowMode = TextOverflowModes.Overflow;
		RectTransform rt = (RectTransform)t.transform;
		rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
		rt.pivot = new Vector2(0f, 1f);
		return t;
	}

	/// <summary>
	/// Tried again on every Begin until Ui.Font is non-null. Until then, cards keep the TextMesh
	/// Pro default font.
	/// </summary>
	private void FindFont()
	{
		if (font == null)
		{
			font = Ui.Font;
		}
	}

	private void Begin(Note n)
	{
		if (root == null)
		{
			Build();
		}
		FindFont();
		Card card = NewCard();
		card.Note = n;
		if (font != null)
		{
			card.Title.font = card.Body.font = font;
			card.Header.font = font;
		}
		Layout(card);
		// Drawn on top, and inserted first in the list so Animate gives it the lowest slot and
		// pushes older cards up.
		card.Panel.SetAsLastSibling();
		cards.Insert(0, card);
		if (!n.Quiet)
		{
			if (n.Progress)
			{
				PlayProgressSound();
			}
			else
			{
				PlaySound(n.Rarity);
			}
		}
		card.ShownAt = Time.unscaledTime;
		// Layout has already set Body.text, so the length is known here. Non-progress cards get
		// one extra second per 30 body characters, capped at 6; a 90-character body with Seconds
		// at 6 holds for 9 s.
		card.HoldFor = n.Progress ? ProgressSeconds.Value : Seconds.Value + Mathf.Clamp(card.Body.text.Length / 30f, 0f, 6f);
	}

	/// <summary>
	/// Rewinds ShownAt so a card past its slide-in sits exactly at the start of its hold, at full
	/// alpha, and the hold restarts. A card still sliding in carries on. Only progress notes play a
	/// sound here, and HoldFor gets no body-length bonus.
	/// </summary>
	private void Refresh(Card c, Note n)
	{
		c.Note = n;
		Layout(c);
		if (n.Progress && !n.Quiet)
		{
			PlayProgressSound();
		}
		if (Time.unscaledTime - c.ShownAt > InTime)
		{
			c.ShownAt = Time.unscaledTime - InTime;
		}
		c.HoldFor = n.Progress ? ProgressSeconds.Value : Seconds.Value;
	}

	/// <summary>
	/// Width is the wider of the natural header and title widths and the body width capped at 640
	/// scaled. Longer bodies therefore wrap, and all heights are then measured at that width.
	/// </summary>
	private void Layout(Card c)
	{
		Note note = c.Note;
		float scale = Scale.Value;
		c.Header.text = note.Header ?? "";
		c.Title.text = note.Title;
		c.Title.color = RarityColor(note.Rarity);
		c.Body.text = note.Body ?? "";
		c.Header.fontSize = 28f * scale;
		c.Title.fontSize = 52f * scale;
		c.Body.fontSize = 22f * scale;
		float padX = 10f * scale;
		float padY = 6f * scale;
		float maxBodyWidth = 640f * scale;
		float width = Mathf.Max(c.Header.GetPreferredValues(c.Header.text).x, c.Title.GetPreferredValues(c.Title.text).x);
		if (c.Body.text.Length > 0)
		{
			width = Mathf.Max(width, Mathf.Min(c.Body.GetPreferredValues(c.Body.text).x, maxBodyWidth));
		}
		// Rounds up and adds 2 px of slack over the measured width.
		width = Mathf.Ceil(width) + 2f;
		float headerHeight = c.Header.GetPreferredValues(c.Header.text, width, 0f).y;
		float titleHeight = c.Title.GetPreferredValues(c.Title.text, width, 0f).y;
		float bodyHeight = c.Body.text.Length > 0 ? c.Body.GetPreferredValues(c.Body.text, width, 0f).y : 0f;
		float y = -padY;
		Place(c.Header, padX, y, width, headerHeight);
		// Moves down 4 scaled pixels less than the header height, so the title overlaps the header
		// slightly. At scale 1 with header 34, title 62 and no body, y goes -6, -36, -98, giving a
		// Height of 104.
		y -= headerHeight - 4f * scale;
		Place(c.Title, padX, y, width, titleHeight);
		y -= titleHeight;
		Place(c.Body, padX, y, width, bodyHeight);
		y -= bodyHeight;
		c.Height = -y + padY;
		c.Panel.sizeDelta = new Vector2(width + padX * 2f, c.Height);
	}

	private static void Place(TextMeshProUGUI t, float x, float y, float w, float h)
	{
		RectTransform rt = (RectTransform)t.transform;
		rt.anchoredPosition = new Vector2(x, y);
		rt.sizeDelta = new Vector2(w, h);
	}

	private void Animate()
	{
		float now = Time.unscaledTime;
		// Frame-rate independent smoothing. At 60 fps, 1 - e^-0.2 covers about 18% of the
		// remaining distance each frame.
		float ease = 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime);
		// Slots stack upward from the bottom gap, starting with the newest card at index 0.
		float slot = BottomGap.Value;
		for (int i = 0; i < cards.Count; i++)
		{
			Card card = cards[i];
			float age = now - card.ShownAt;
			if (age >= InTime + card.HoldFor + OutTime)
			{
				card.Panel.gameObject.SetActive(false);
				spare.Push(card);
				// The index is decremented so the card that shifts into this position is not
				// skipped.
				cards.RemoveAt(i--);
				continue;
			}
			float slide = 0f;
			float alpha = 1f;
			if (age < InTime)
			{
				// Cubic ease-out. At age 0 the card is 120 px right of its slot and invisible, and
				// it settles by InTime.
				float t = 1f - Mathf.Pow(1f - age / InTime, 3f);
				slide = (1f - t) * 120f;
				alpha = t;
			}
			else if (age > InTime + card.HoldFor)
			{
				// Linear fade from 1 to 0 over OutTime.
				alpha = 1f - (age - InTime - card.HoldFor) / OutTime;
			}
			card.Y = float.IsNaN(card.Y) ? slot : Mathf.Lerp(card.Y, slot, ease);
			card.Panel.anchoredPosition = new Vector2(-RightGap.Value + slide, card.Y);
			card.Group.alpha = alpha;
			// A card reserves its full height only while alpha is at least two thirds. At alpha
			// 0.4 it reserves 60%, so cards above slide down while it fades and make room as a new
			// one fades in.
			slot += (card.Height + Spacing * Scale.Value) * Mathf.Clamp01(alpha * 1.5f);
		}
	}

	/// <summary>
	/// The static flag means only the first call, whether from Start or PlayClip, starts loading.
	/// It is never cleared, so a failed load is not retried.
	/// </summary>
	internal void LoadSounds()
	{
		if (!soundsLoaded)
		{
			soundsLoaded = true;
			StartCoroutine(LoadSoundsRoutine());
		}
	}

	private IEnumerator LoadSoundsRoutine()
	{
		if (string.IsNullOrEmpty(SoundsFolder) || !Directory.Exists(SoundsFolder))
		{
			Plugin.Log.LogWarning("No sounds folder at " + SoundsFolder + "; pop-ups will be silent.");
			yield break;
		}
		(string, AudioType)[] formats = [(".wav", AudioType.WAV), (".ogg", AudioType.OGGVORBIS), (".mp3", AudioType.MPEG)];
		for (int k = 0; k < ClipNames.Length; k++)
		{
			string path = null;
			AudioType type = AudioType.WAV;
			foreach (var (ext, audioType) in formats)
			{
				string candidate = Path.Combine(SoundsFolder, ClipNames[k] + ext);
				if (File.Exists(candidate))
				{
					path = candidate;
					type = audioType;
					break;
				}
			}
			if (path == null)
			{
				// The warning shows the .wav name even though .ogg and .mp3 were also checked.
				Plugin.Log.LogWarning("Missing sound: " + Path.Combine(SoundsFolder, ClipNames[k]) + ".wav");
				continue;
			}
			AudioClip clip = null;
			// AbsoluteUri turns the local path into a file URL for UnityWebRequest, and the yield
			// suspends the coroutine until the request finishes.
			using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
			{
				yield return req.SendWebRequest();
				if (req.result == UnityWebRequest.Result.Success)
				{
					try
					{
						clip = DownloadHandlerAudioClip.GetContent(req);
					}
					catch
					{
						clip = null;
					}
				}
				else
				{
					Plugin.Log.LogDebug("Unity couldn't decode " + path + ": " + req.error);
				}
			}
			// WAV files that Unity failed to decode, or decoded to an empty clip, fall back to
			// Wav.Load. OGG and MP3 have no fallback.
			if (clip == null || clip.length <= 0f)
			{
				if (type == AudioType.WAV)
				{
					try
					{
						clip = Wav.Load(path, ClipNames[k]);
					}
					catch (Exception ex)
					{
						Plugin.Log.LogWarning("Couldn't read " + path + ": " + ex.Message);
					}
				}
			}
			if (clip == null || clip.length <= 0f)
			{
				Plugin.Log.LogWarning("Couldn't load " + path + ".");
				continue;
			}
			clip.name = ClipNames[k];
			Clips[k] = clip;
			Plugin.Log.LogInfo($"Reward sound '{ClipNames[k]}': {clip.length:0.00}s, {clip.channels} ch, {clip.frequency} Hz, loudness {Peak(clip):0.00}.");
		}
	}

	/// <summary>
	/// Returns the largest absolute sample, reading at most 2,000,000 values, or -1 if reading the
	/// data throws. It is used only in the log line.
	/// </summary>
	private static float Peak(AudioClip clip)
	{
		try
		{
			float[] samples = new float[Mathf.Min(clip.samples * clip.channels, 2000000)];
			clip.GetData(samples, 0);
			float peak = 0f;
			foreach (float sample in samples)
			{
				peak = Mathf.Max(peak, Mathf.Abs(sample));
			}
			return peak;
		}
		catch
		{
			return -1f;
		}
	}

	private void PlayProgressSound()
	{
		// Calls within 0.3 s of the last one are ignored, so a burst of progress updates plays one
		// sound. The timestamp is set even when no progress clip is loaded.
		if (Time.unscaledTime - lastProgressSound < 0.3f)
		{
			return;
		}
		lastProgressSound = Time.unscaledTime;
		List<int> list = [];
		for (int i = 4; i < 7; i++)
		{
			if (Clips[i] != null)
			{
				list.Add(i);
			}
		}
		if (list.Count > 0)
		{
			// Picks at random among whichever of the three progress clips have loaded.
			PlayClip(list[Random.Range(0, list.Count)]);
		}
	}

	private void PlaySound(int rarity)
	{
		// Only rarities 0 to 3 have sounds. Rarity 4 still gets a colour in RarityColor but plays
		// nothing.
		if (rarity >= 0 && rarity <= 3)
		{
			PlayClip(rarity);
		}
	}

	private void PlayClip(int index)
	{
		if (!SoundOn.Value || index < 0 || index >= Clips.Length)
		{
			return;
		}
		try
		{
			LoadSounds();
			AudioClip audioClip = Clips[index];
			if (audioClip == null)
			{
				Plugin.Log.LogDebug("Reward sound not loaded (yet).");
				return;
			}
			// Created on first play and kept across scenes. It ignores listener pause but still
			// follows listener volume.
			if (source == null)
			{
				GameObject go = new GameObject("BoxInfo Audio");
				Object.DontDestroyOnLoad(go);
				source = go.AddComponent<AudioSource>();
				source.playOnAwake = false;
				source.spatialBlend = 0f;
				source.priority = 0;
				source.bypassEffects = true;
				source.bypassListenerEffects = true;
				source.bypassReverbZones = true;
				source.ignoreListenerPause = true;
				source.ignoreListenerVolume = false;
			}
			// The game's mixer group is looked up only while none is set. Traverse reads the
			// private static instance and its SoundMasterGroup field. If that fails, the exception
			// is ignored and the sound plays unrouted. Turning the option off clears the routing.
			if (GameVolume.Value && source.outputAudioMixerGroup == null)
			{
				try
				{
					AudioManager audio = Traverse.Create(typeof(AudioManager)).Field("instance").GetValue<AudioManager>();
					AudioMixerGroup group = audio != null ? Traverse.Create(audio).Field("SoundMasterGroup").GetValue<AudioMixerGroup>() : null;
					if (group != null)
					{
						source.outputAudioMixerGroup = group;
					}
				}
				catch
				{
				}
			}
			else if (!GameVolume.Value)
			{
				source.outputAudioMixerGroup = null;
			}
			// Source volume stays at 1, so the configured Volume applies only as the per-shot
			// scale.
			source.volume = 1f;
			source.PlayOneShot(audioClip, Volume.Value);
			Plugin.Log.LogDebug("Played reward sound " + audioClip.name + ".");
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning("Reward sound failed: " + ex.Message);
		}
	}

	/// <summary>
	/// Colours for rarities 0 to 4. Any other value gives white.
	/// </summary>
	internal static Color RarityColor(int r)
	{
		return r switch
		{
			0 => new Color(0.42f, 0.9f, 0.45f), 
			1 => new Color(0.36f, 0.68f, 1f), 
			2 => new Color(0.76f, 0.45f, 1f), 
			3 => new Color(1f, 0.6f, 0.08f), 
			4 => new Color(1f, 0.36f, 0.3f), 
			_ => Color.white, 
		};
	}
}

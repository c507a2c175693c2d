using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The mission dialogs told as a little story ("novell"): each dialog is a list of lines, and each
/// line lists alternative phrases (a talker and the localization tag of the text). A random dialog
/// takes one phrase per line, spoken by a talker who is present in the game. Dialogs are read from
/// Data/Novell/dialogs.json (a list of { "id", "lines": [[{ "talker", "tag" }, ...], ...] }),
/// which the updater may replace like the localization files.
/// </summary>
public class IgNovell : IgSingletonClassic<IgNovell>
{
	public static readonly string dialogsFile = "Data/Novell/dialogs.json";

	public class Phrase
	{
		public string talker;
		public string tag;
	}

	public class Dialog
	{
		public string id;
		public Phrase[][] lines = new Phrase[0][];

		/// <summary>
		/// One phrase for each line that has a present talker whose text exists, chosen at random
		/// among those.
		/// </summary>
		public Phrase[] MakeRandomDialog()
		{
			var result = new List<Phrase>();
			foreach (Phrase[] line in lines)
			{
				if (line == null)
					continue;

				Phrase[] usable = Array.FindAll(line, p => p != null &&
					IgSingletonClassic<IgNovell>.i.IsTalkerPresent(p.talker) &&
					IgSingletonClassic<IgNovell>.i.IsPhraseAvailable(new IgLocalizationTag(p.tag)));
				if (usable.Length == 0)
					continue;

				result.Add(usable[UnityEngine.Random.Range(0, usable.Length)]);
			}
			return result.ToArray();
		}
	}

	readonly Dictionary<string, Dialog> dialogs = new Dictionary<string, Dialog>();
	readonly HashSet<string> talkers = new HashSet<string>();

	/// <summary>
	/// (Re)reads the dialogs. A missing or broken file leaves no dialogs.
	/// </summary>
	public void Initialize()
	{
		dialogs.Clear();

		string json = IgSingletonClassic<IgUpdater>.i.LoadTextResource(dialogsFile, null);
		if (json == null)
			return;

		var list = MiniJSON.jsonDecode(json) as ArrayList;
		if (list == null)
			return;

		foreach (object o in list)
		{
			var d = o as Hashtable;
			if (d == null)
				continue;

			var dialog = new Dialog();
			dialog.id = d["id"] as string;
			if (string.IsNullOrEmpty(dialog.id))
				continue;

			var lines = new List<Phrase[]>();
			var srcLines = d["lines"] as ArrayList;
			if (srcLines != null)
			{
				foreach (object l in srcLines)
				{
					var srcLine = l as ArrayList;
					if (srcLine == null)
						continue;

					var line = new List<Phrase>();
					foreach (object p in srcLine)
					{
						var srcPhrase = p as Hashtable;
						if (srcPhrase == null)
							continue;
						line.Add(new Phrase { talker = srcPhrase["talker"] as string, tag = srcPhrase["tag"] as string });
					}
					lines.Add(line.ToArray());
				}
			}
			dialog.lines = lines.ToArray();
			dialogs[dialog.id] = dialog;
		}
	}

	public Dialog FindDialog(string id)
	{
		Dialog d;
		if (id == null || !dialogs.TryGetValue(id, out d))
			return null;
		return d;
	}

	/// <summary>
	/// Takes the characters of the units now living in the battle as the talkers present.
	/// </summary>
	public void UpdateTalkersForGame()
	{
		talkers.Clear();
		foreach (IgUnit u in IgUnit.units)
		{
			if (u != null && u.alive && !string.IsNullOrEmpty(u.statId))
				talkers.Add(u.statId);
		}
	}

	/// <summary>
	/// Player characters (ids starting with "CHA_") speak only when present; every other talker
	/// (a radio, a loudhailer, an unseen enemy) always can.
	/// </summary>
	public bool IsTalkerPresent(string talker)
	{
		if (string.IsNullOrEmpty(talker))
			return false;
		return !talker.StartsWith("CHA_", StringComparison.Ordinal) || talkers.Contains(talker);
	}

	/// <summary>
	/// True when the current language has a text for the phrase.
	/// </summary>
	public bool IsPhraseAvailable(IgLocalizationTag tag)
	{
		return IgSingletonClassic<IgLocalization>.i.IsString(tag);
	}
}

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The roll shown while a chest opens: the icon runs through the contents the chest can give,
/// slowing down, and stops on the item that came out. StandartHide stops it at once on that item.
/// </summary>
public class IgChestSlotsDialog : MonoBehaviour
{
	public IgAutoSetupIcon icon;
	public UIPanel panel;
	/// <summary>Seconds the roll runs before it settles.</summary>
	public float rollTime = 2f;
	/// <summary>Seconds between two icons at the start; the step grows to four times this.</summary>
	public float stepTime = 0.08f;

	readonly List<string> contents = new List<string>();
	string result;
	bool rolling;
	float time;
	float nextStep;
	int current;

	public void StandartShow(string itemId, string lootId)
	{
		result = itemId;
		contents.Clear();
		IgDatabase.Loot loot = IgSingletonClassic<IgDatabase>.i.GetLootByIndex(lootId);
		if (loot != null && loot.items != null)
		{
			foreach (var ci in loot.items)
			{
				if (ci != null && !contents.Contains(ci.id))
					contents.Add(ci.id);
			}
		}
		if (!contents.Contains(itemId))
			contents.Add(itemId);

		current = 0;
		time = 0f;
		nextStep = 0f;
		rolling = true;
		SetIcon(contents[current]);
		if (panel != null)
			panel.BringIn();
	}

	public void StandartHide()
	{
		rolling = false;
		if (!string.IsNullOrEmpty(result))
			SetIcon(result);
		if (panel != null)
			panel.Dismiss();
	}

	void Update()
	{
		if (!rolling)
			return;

		float dt = IgUtils.RealTimeStep();
		time += dt;
		if (time >= rollTime)
		{
			rolling = false;
			SetIcon(result);
			return;
		}

		nextStep -= dt;
		if (nextStep > 0f)
			return;

		nextStep = stepTime * (1f + 3f * time / rollTime);
		current = (current + 1) % contents.Count;
		SetIcon(contents[current]);
	}

	void SetIcon(string id)
	{
		if (icon != null)
			icon.SetupIcon(id);
	}
}

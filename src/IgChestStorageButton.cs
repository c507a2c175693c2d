using UnityEngine;

/// <summary>
/// The menus' chest button: it shows how many chests the player keeps and opens the chest storage.
/// While the storage is open the character camera is off.
/// </summary>
public class IgChestStorageButton : IgSingletonMonoBehaviour<IgChestStorageButton>
{
	public UIPanel panel;
	public RalreVoInputHelper button;
	public SpriteText countText;
	public IgChestStorage storage;

	public Camera CharacterCamera { get; set; }

	bool wasStarted;

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;

		if (button != null)
			button.Clicked += OnClick;
	}

	public void Show()
	{
		Start();
		UpdateCount();
		RalreVoManager.SetStatePanel(panel, true, false);
	}

	public void Hide()
	{
		Start();
		RalreVoManager.SetStatePanel(panel, false, false);
	}

	void UpdateCount()
	{
		if (countText == null)
			return;
		int n = IgSingletonClassic<IgPlayerProfile>.i.GetLootCount();
		countText.Text = n > 0 ? n.ToString() : string.Empty;
	}

	void OnClick()
	{
		if (storage == null || storage.IsShow)
			return;

		Camera cam = CharacterCamera;
		bool camWasOn = cam != null && cam.enabled;
		if (cam != null)
			cam.enabled = false;

		storage.ShowStorage(() =>
		{
			if (cam != null)
				cam.enabled = camWasOn;
			UpdateCount();
		});
	}

	/// <summary>
	/// The slot of the player's most valuable chest (a chest opened for gems before one opened for
	/// coins, then the higher price; the lower slot on a tie), or -1 when no slot holds a chest.
	/// </summary>
	public static int GetBetterLootIndex()
	{
		var profile = IgSingletonClassic<IgPlayerProfile>.i;
		var db = IgSingletonClassic<IgDatabase>.i;
		int best = -1;
		IgDatabase.Loot bestLoot = null;
		for (int i = 0; i < IgPlayerProfile.LOOT_CAP; ++i)
		{
			string id = profile.loot(i);
			if (string.IsNullOrEmpty(id))
				continue;
			IgDatabase.Loot l = db.GetLootByIndex(id);
			if (l == null)
				continue;
			if (bestLoot == null || IsBetter(l, bestLoot))
			{
				best = i;
				bestLoot = l;
			}
		}
		return best;
	}

	static bool IsBetter(IgDatabase.Loot a, IgDatabase.Loot b)
	{
		bool aGems = a.open_currency == IgCurrency.Gems;
		bool bGems = b.open_currency == IgCurrency.Gems;
		if (aGems != bGems)
			return aGems;
		return a.open_price > b.open_price;
	}
}

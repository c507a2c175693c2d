using UnityEngine;

public partial class IgShopInfo
{
	/// <summary>
	/// Brings in the buy buttons that fit the shown item: the pack buttons of a shop item (hidden
	/// for an item the shop does not sell), the big buy button with its price for ammunition the
	/// player has not bought yet, nothing for an empty slot. The currency panels come back too, as
	/// after the missing-money message.
	/// </summary>
	void SetButtons()
	{
		if (!isActive)
			return;

		RalreVoManager.SetStatePanels(currPanels, true, false);

		IgDatabase.ShopItem sid = item as IgDatabase.ShopItem;
		IgDatabase.Ammunition amd = item as IgDatabase.Ammunition;

		if (sid != null && sid.buy && sid.packs != null && sid.packs.Count > 0)
		{
			for (int i = 0; i < packs.Length; ++i)
				packs[i].SetInfo(i < sid.packs.Count ? sid.packs[i] : null);
			hidePackButtonsPanel.BringIn();
		}
		else
		{
			for (int i = 0; i < packs.Length; ++i)
				packs[i].SetInfo(null);
			hidePackButtonsPanel.Dismiss();
		}

		if (amd != null && !IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed(amd.id))
		{
			IgCurrencyConverter.Price p = IgCurrencyConverter.GetAmmunitionBasePrice(amd);
			moneyIconDown.SetupCurrencyIcon(p.curr);
			bigPrice.Text = p.price.ToString();
			ammoText.Localize(amd.type == IgDatabase.Ammunition.AmmunitionType.BODY ? IgLocTag.GUI_BUY_BODY : IgLocTag.GUI_BUY_WEAPON);
			ammoButton.block = false;
			bigButtonPanel.BringIn();
		}
		else
		{
			bigButtonPanel.Dismiss();
		}
	}
}

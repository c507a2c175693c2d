/*
 * Singleton button that opens the item shop. It shows and hides its panel, and a click opens the
 * main menu shop or, when combat UI exists, the unit info scene's items shop. Outside combat,
 * Start also instantiates a shop list prefab and keeps its single IgShopListItem.
 */
using UnityEngine;

public class IgShopItemButton : IgSingletonMonoBehaviour<IgShopItemButton>
{
	public UIPanel panel;
	public RalreVoInputHelper button;
	public GameObject parentShop;
	public GameObject prefabShop;
	
	private bool wasStarted = false;
	public IgShopListItem shop { get; private set; }

	private void Start()
	{
		if (wasStarted) return;
		wasStarted = true;
		
		ImmediateHide();
		// Assigned rather than added, so Click replaces any earlier handlers.
		button.Clicked = Click;
		
		if (IgSingletonMonoBehaviour<IgCombatUI>.isInstantiated == false)
		{
			GameObject goShop = Radical.AddChild(parentShop, prefabShop.transform);
			IgShopListItem[] shops = goShop.GetComponentsInChildren<IgShopListItem>(true);
			if (shops != null && shops.Length == 1)
			{
				shop = shops[0];
			}
			shop.Start();
		}	
	}

	public bool IsShown()
	{
		return Util.IsActiveSafe(panel.gameObject);
	}	
	
	private void ImmediateHide()
	{
		panel.DismissImmediate();
	}
	
	public void StandartHide()
	{
		Start();
		
		panel.Dismiss();
	}
	
	public void StandartShow()
	{
		Start();
		
		panel.BringIn();
	}
	
	private void Click()
	{
		if (IgSingletonMonoBehaviour<IgCombatUI>.isInstantiated == false)
			IgMainMenu_Logic.i.ShowItemShop();
		else
			IgUnitInfoScene.instance.ToItemsShop();
	}
}

using System;
using System.Collections.Generic;
using UnityEngine;

public class IgEditorMarket : IDisposable, IgIMarket
{
	public const string itemsListFileName = "editor.txt";

	public IgEditorMarket()
	{
		
	}
	
	#region IgIMarket implementation

	public void Initialize(Action onFinish)
	{
		if (onFinish != null)
			onFinish();
	}
	
	public void Dispose()
	{
	}

	public string itemsListFile
	{
		get { return IgEditorMarket.itemsListFileName; }
	}

	public bool isAvailable
	{
		get { return true; }
	}

	public bool isWaiting
	{
		get { return false; }
	}
	
	public void Purchase(string name, Action onWait, Action<IgMarket.PurchaseResult> onFinish)
	{
		if (onWait != null)
			onWait();
		if (onFinish != null)
			onFinish(IgMarket.PurchaseResult.Good);
	}

	public void RequestProducts(string[] names, Action<IgMarket.Product[], string> onFinish)
	{
		if (names == null || names.Length == 0)
		{
			if (onFinish != null)
				onFinish(null, null);
			return;
		}
		
		IgMarket.Product[] products = new IgMarket.Product[names.Length];
		for (int i = 0; i < names.Length; ++i)
		{
			products[i] = new IgMarket.Product();
			products[i].productIdentifier = names[i];

			// For "COINS_100" the last part "100" is parsed and matched against BankItem.coins;
			// the first match supplies price from real_cost and currencyCode from promo.
			string[] parts = names[i].Split(new string[] { "_" }, StringSplitOptions.None);

			// A name with neither token, or with no matching bank item, keeps a product whose
			// price and currencyCode stay null.
			if (names[i].ToUpper().Contains("COINS"))
			{
				int price = IgUtils.ParseInt(parts[parts.Length - 1]); 
				List<IgDatabase.BankItem> items = IgDatabase.instance.coinsBMList;
				foreach (var item in items)
				{
					if (item.coins == price)
					{
						products[i].price = item.real_cost;
						products[i].currencyCode = item.promo;
						break;
					}
				}
			}
			else if (names[i].ToUpper().Contains("GEMS"))
			{
				int price = IgUtils.ParseInt(parts[parts.Length - 1]);
				List<IgDatabase.BankItem> items = IgDatabase.instance.gemsBMList;
				foreach (var item in items)
				{
					if (item.gems == price)
					{
						products[i].price = item.real_cost;
						products[i].currencyCode = item.promo;
						break;
					}
				}
			}
		}
		
		if (onFinish != null)
			onFinish(products, null);
	}
	
	public string FetchOldPurchase()
	{
		return null;
	}

	public string GetAllTransactionsList()
	{
		return string.Empty;
	}

	#endregion
}

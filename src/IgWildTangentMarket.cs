/*
 * Wraps an in-game purchase service behind the IgIMarket interface and runs each operation as a
 * coroutine on the MonoBehaviour given to the constructor. Initialize polls while the service
 * reports it is processing. It confirms each pending item that decodes, keeps its id as an old
 * purchase, declines the rest, and then marks the market available. Purchase first declines
 * leftover item data, starts the purchase, and confirms only the item whose name matches the
 * request. Product ids go to the service's form by lowercasing and adding the "item." prefix.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;


public class IgWildTangentMarket : IDisposable, IgIMarket
{
  public const string itemsListFileName =  "wildtangent.txt";

  private MonoBehaviour process = null; 
  private bool         initialized = false;
	/// <summary>
	/// Filled during initialization with ids that have the prefix removed; FetchOldPurchase hands
	/// them out newest first.
	/// </summary>
	private readonly List<string> oldPurchases = new List<string> ();


  public IgWildTangentMarket (MonoBehaviour obj)
  {
    process = obj;
  }

  static string wildtangentProductPrefix = "item.";
  public static string CultureTag()
  {
    return IgLocTag.CULTURE_TAGS.tag;
  }

    
  //-------------------------------------------------------
  public void Initialize (Action onFinish)
  {
    process.StartCoroutine (WaitInitialization (onFinish));
  }


  //-------------------------------------------------------
  IEnumerator WaitInitialization (Action onFinish)
  {
    // Each pass reads at most one pending item and then yields a frame, so the loop spans as many
    // frames as the service stays busy.
    while (isWaiting)
    {
      string data = WildTangentIGP.GetItemData ();

      if (data != null)
      {
        Item item = DecodeItemData (data);

        if (item != null)
        {
					// Only the prefix is removed, so "item.gold" is stored as "gold"; lowercasing
					// from ProductIdToInternal is not undone.
					oldPurchases.Add (InternalProductId (item.id));
          WildTangentIGP.ConfirmPurshase ();
        }
        else
        {
          WildTangentIGP.DeclinePurshase ();
        }
      }

      yield return null;
    }

    initialized = true;
    
    if (onFinish != null)
      onFinish ();

    yield break;
  }

  
  //-------------------------------------------------------
  public void Dispose ()
  {
  }

  //-------------------------------------------------------
  public string itemsListFile { get { return itemsListFileName; } }
  
  //-------------------------------------------------------
  public bool isAvailable { get { return initialized; } }
      
  //-------------------------------------------------------
	public bool isWaiting
	{
		get
		{
			return WildTangentIGP.IsProcessing();
		}
	}
    

  //-------------------------------------------------------
  class Item
  {
    public string id;
  }

  //-------------------------------------------------------
  Item DecodeItemData (string json)
  {
    if (String.IsNullOrEmpty (json))
      return null;

    Hashtable jobj = MiniJSON.jsonDecode (json)     as Hashtable;
    if (jobj == null)
      return null;

    // The cast needs "IsError" to be present and boolean; a missing key or any other type makes it
    // throw.
    bool error = (bool)jobj ["IsError"];
    if (error)
      return null;

    Item item = new Item ();

    // The "as" cast leaves id null when "ItemName" is absent or not a string.
    item.id = jobj ["ItemName"] as string;

    return item;


  }

  //-------------------------------------------------------
  //-------------------------------------------------------
  public void          Purchase (string name, Action onWait, Action <IgMarket.PurchaseResult> onFinish)
  {
    process.StartCoroutine (PurchaseImpl (ProductIdToInternal (name), onWait, onFinish));
  }
  

  //-------------------------------------------------------
  IEnumerator PurchaseImpl (string name, Action onWait, Action <IgMarket.PurchaseResult> onFinish)
  {
    // Declining anything still pending keeps earlier item data from being mistaken for the answer
    // to this purchase.
    while (isWaiting)
    {
      string data = WildTangentIGP.GetItemData ();

      if (data != null)
      {
        WildTangentIGP.DeclinePurshase ();
      }

      yield return null;
    }


    IgMarket.PurchaseResult result = IgMarket.PurchaseResult.Error;

    WildTangentIGP.Purchase (name, "app_user");

    while (isWaiting)
    {
      string data = WildTangentIGP.GetItemData ();

      if (data != null)
      {
        Item item = DecodeItemData (data);

        // name is already in service form, so Purchase("Gold") accepts only an item named
        // "item.gold".
        if (item == null || item.id != name)
        {
          WildTangentIGP.DeclinePurshase ();
        }
        else
        {
          result = IgMarket.PurchaseResult.Good;
          if (onWait != null)
            onWait ();
					
          WildTangentIGP.ConfirmPurshase ();
        }
      }

      yield return null;
    }

    // The service's last result is checked only when nothing matching was confirmed, and it turns
    // Error into Cancel on a user cancel.
    if (result != IgMarket.PurchaseResult.Good)
    if (WildTangentIGP.GetLastPurchaseResult () == WildTangentIGP.Result.USER_CANCELED)
        result = IgMarket.PurchaseResult.Cancel;

    
    if (onFinish != null)
      onFinish (result);
	}

	//-------------------------------------------------------

  public void   RequestProducts (string[] names, Action <IgMarket.Product[], string> onFinish)
  {
		var internalNames = new string[names.Length];
    for (int i = 0; names.Length > i; ++i)
    { 
      internalNames [i] = ProductIdToInternal (names [i]);
    }
    process.StartCoroutine (RequestProductsImpl (internalNames, onFinish));
	}

  //-------------------------------------------------------
  IEnumerator RequestProductsImpl (string[] names, Action <IgMarket.Product[], string> onFinish)
  {
    string result = "Failed";
    IgMarket.Product[] products = null;

    // With no product list loaded, onFinish receives null products and the string "Failed".
    if (IgMarket.productList != null)
	  {
      products = new IgMarket.Product[IgMarket.productList.Length];

      int count = 0;

      foreach (string name in names)
      {
        foreach (var p in IgMarket.productList)
        {
          // For each requested name, in request order, the first listed product whose converted id
          // matches is taken. Unmatched names are skipped and the array is trimmed, so five listed
          // products with two matches give a length of two.
          if (ProductIdToInternal (p.productIdentifier) == name)
          {
            products [count++] = p;
            break;
          }
        }
      }
      if (count < products.Length)
        Array.Resize (ref products, count);


      // A null message tells the caller the request succeeded.
      result = null;
    }

    if (onFinish != null)
      onFinish (products, result);


    yield break;
  }

	//-------------------------------------------------------

	public string FetchOldPurchase()
	{
		// Returns null once every stored purchase has been fetched.
		if (oldPurchases.Count == 0)
		{
			return null;
		}
		var	result = oldPurchases[oldPurchases.Count - 1];
		oldPurchases.RemoveAt (oldPurchases.Count - 1);
		return result;
	}
	
	//------------------------------------------------------------

	public string GetAllTransactionsList()
	{
		return string.Empty;
	}

  //------------------------------------------------------------
  static string InternalProductId (string id)
  {
    if (id.StartsWith (wildtangentProductPrefix))
      return id.Substring (wildtangentProductPrefix.Length);

    return id;
  }
  //------------------------------------------------------------
  public static string ProductIdToInternal (string id)
  {
    // For example, "Gold" becomes "item.gold".
    return wildtangentProductPrefix + id.ToLower ();
  }

}

// Plain stand-in for the Amazon app store plug-in (AmazonIAP, AmazonIAPManager, AmazonItem,
// AmazonReceipt) as IgAmazonMarket calls it. There is no store here: an item data request fails and
// a purchase fails, so nothing is ever paid.
using System;
using System.Collections.Generic;
using UnityEngine;

public class AmazonItem
{
    public string sku;
    public string title;
    public string description;
    public string price;
}

public class AmazonReceipt
{
    public string sku;
}

/// <summary>The plug-in's object, which reports the results of the requests through its events.</summary>
public class AmazonIAPManager : MonoBehaviour
{
    public static event Action<bool> onSdkAvailableEvent;
    public static event Action<List<string>, List<AmazonItem>> itemDataRequestFinishedEvent;
    public static event Action itemDataRequestFailedEvent;
    public static event Action<AmazonReceipt> purchaseSuccessfulEvent;
    public static event Action<string> purchaseFailedEvent;
    public static event Action<List<string>, List<AmazonReceipt>> purchaseUpdatesRequestSuccessfulEvent;
    public static event Action purchaseUpdatesRequestFailedEvent;

    internal static void ItemDataRequestFailed()
    {
        if (itemDataRequestFailedEvent != null) itemDataRequestFailedEvent();
    }

    internal static void PurchaseFailed(string reason)
    {
        if (purchaseFailedEvent != null) purchaseFailedEvent(reason);
    }
}

public static class AmazonIAP
{
    /// <summary>No store to ask: the request fails.</summary>
    public static void initiateItemDataRequest(string[] items)
    {
        AmazonIAPManager.ItemDataRequestFailed();
    }

    /// <summary>No store to pay: the purchase fails.</summary>
    public static void initiatePurchaseRequest(string sku)
    {
        AmazonIAPManager.PurchaseFailed("The Amazon app store is not available.");
    }
}

/*
 * Wraps the AmazonIAP plugin's event-driven API behind IgIMarket by running coroutines on the
 * MonoBehaviour passed to the constructor. Initialization, purchases and product queries each wait
 * until the shared processQuery flag is clear, then set it. Each then subscribes local handlers to
 * AmazonIAPManager's static events, starts the plugin call, and yields until a handler clears the
 * flag. Finally it unsubscribes and reports to the caller. No yield falls between leaving the wait
 * loop and setting the flag, so these requests run one at a time. Product ids gain a lowercase
 * "item." sku form on the way out and lose the prefix on the way back.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

public class IgAmazonMarket: IDisposable, IgIMarket
{
    /// <summary>
    /// Hosts every coroutine started here, so pending requests only progress while this object can
    /// run coroutines.
    /// </summary>
    MonoBehaviour process;
    public const string itemsListFileName = "amazon.txt";
    /// <summary>
    /// Prefix that ProductIdToInternal adds and InternalProductId strips; both must use the same
    /// value for ids to round-trip.
    /// </summary>
    static string amazonProductPrefix = "item.";
    public IgAmazonMarket(MonoBehaviour obj)
    {
        this.process = obj;   
    }
    
    public void Initialize(Action onFinish)
    {
        // Ensures an AmazonIAPManager instance exists before WaitInitialization subscribes to its
        // static events.
        IgSingletonMonoBehaviourAuto<AmazonIAPManager>.Instantiate();
        process.StartCoroutine(WaitInitialization(onFinish));
    }
    
    /// <summary>
    /// True while a plugin request is outstanding; only the active request's result handlers clear
    /// it, and isWaiting exposes it.
    /// </summary>
    bool processQuery = false;
    /// <summary>
    /// Set once the initialization coroutine has finished; backs isAvailable.
    /// </summary>
    bool initialized = false;
    IEnumerator WaitInitialization(Action onFinish)
    {
        while (processQuery)
        {
            yield return null;
        }
        Action<bool> onSdkAvailableEvent = delegate(bool result)
        {
        };
        // The finished and failed handlers both clear processQuery, so initialization ends
        // whichever way the probe request turns out.
        Action<List<string>, List<AmazonItem>> itemDataRequestFinishedEvent = (a, details) =>
        {
            processQuery = false;
        };
        Action itemDataRequestFailedEvent = () =>
        {
            processQuery = false;
        };
        Action<List<string>, List<AmazonReceipt>> purchaseUpdatesRequestSuccessfulEvent = (a, items) =>
        {
        };
        Action purchaseUpdatesRequestFailedEvent = () =>
        {
        };
        processQuery = true;
        AmazonIAPManager.itemDataRequestFinishedEvent += itemDataRequestFinishedEvent;
        AmazonIAPManager.itemDataRequestFailedEvent += itemDataRequestFailedEvent;
        AmazonIAPManager.purchaseUpdatesRequestSuccessfulEvent += purchaseUpdatesRequestSuccessfulEvent;
        AmazonIAPManager.purchaseUpdatesRequestFailedEvent += purchaseUpdatesRequestFailedEvent;
        AmazonIAPManager.onSdkAvailableEvent += onSdkAvailableEvent;
        // Issues an item data request for the single sku "init"; its finished or failed event ends
        // the wait loop below.
        AmazonIAP.initiateItemDataRequest (new string[]{ "init" });
        
        while (processQuery)
        {
            yield return null;
        }
        // Unsubscribing here keeps these handlers from reacting to later requests' events, which
        // would clear processQuery while another coroutine's request is still pending.
        AmazonIAPManager.itemDataRequestFinishedEvent -= itemDataRequestFinishedEvent;
        AmazonIAPManager.itemDataRequestFailedEvent -= itemDataRequestFailedEvent;
        AmazonIAPManager.purchaseUpdatesRequestSuccessfulEvent -= purchaseUpdatesRequestSuccessfulEvent;
        AmazonIAPManager.purchaseUpdatesRequestFailedEvent -= purchaseUpdatesRequestFailedEvent;
        AmazonIAPManager.onSdkAvailableEvent -= onSdkAvailableEvent;
        // Set even when the item data request failed, so isAvailable reports that initialization
        // completed rather than that it succeeded.
        initialized = true;
        if (onFinish != null)
            onFinish();
    }
    
    public void Dispose()
    {
        
    }
    
    /// <summary>
    /// Gets the file with IAP details.
    /// </summary>
    /// <value>
    /// The items list file.
    /// </value>
    public string itemsListFile
    {
        get { return itemsListFileName; }
    }
    
    /// <summary>
    /// Gets a value indicating whether this instance has to be initialized.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance is available; otherwise, <c>false</c>.
    /// </value>
    public bool isAvailable
    {
        get { return initialized; }
    }
    
    /// <summary>
    /// Gets a value indicating whether this instance is waiting for processing.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance is waiting; otherwise, <c>false</c>.
    /// </value>
    public bool isWaiting
    {
        get { return processQuery; }
    }
    
    /// <summary>
    /// Purchase some IAP item.
    /// </summary>
    /// <param name='name'>
    /// Item to buy.
    /// </param>
    /// <param name='onFinish'>
    /// Calls when purchase process has finished.
    /// </param>
    public void Purchase(string name, Action onWait, Action<IgMarket.PurchaseResult> onFinish)
    {
        // The public name is converted before queuing, e.g. "Gold" is requested as sku
        // "item.gold".
        process.StartCoroutine(PurchaseImpl(ProductIdToInternal(name), onWait, onFinish));
    }
    
    IEnumerator PurchaseImpl(string name, Action onWait, Action<IgMarket.PurchaseResult> onFinish)
    {
        while (processQuery)
        {
            yield return null;
        }
        // Starts as Error; only a success event whose receipt sku equals the requested sku turns
        // it into Good.
        IgMarket.PurchaseResult result = IgMarket.PurchaseResult.Error;
        Action<string> purchaseFailedEvent = delegate(string r)
        {
            processQuery = false;
        };
        // A successful receipt for a different sku still ends the wait, but result stays Error.
        Action<AmazonReceipt> purchaseSuccessfulEvent = delegate(AmazonReceipt r)
        {
            if (r.sku == name)
            {
                result = IgMarket.PurchaseResult.Good;
            }
            processQuery = false;
        };
        processQuery = true;
        AmazonIAPManager.purchaseSuccessfulEvent += purchaseSuccessfulEvent;
        AmazonIAPManager.purchaseFailedEvent += purchaseFailedEvent;
        AmazonIAP.initiatePurchaseRequest (name);
        
        while (processQuery)
        {
            yield return null;
        }
        AmazonIAPManager.purchaseSuccessfulEvent -= purchaseSuccessfulEvent;
        AmazonIAPManager.purchaseFailedEvent -= purchaseFailedEvent;
        // onWait runs only after a Good purchase and always before onFinish.
        if (result == IgMarket.PurchaseResult.Good)
        {
            if (onWait != null)
                onWait();
        }
        if (onFinish != null)
            onFinish(result);
    }
    
    public void RequestProducts(string[] names, Action<IgMarket.Product[], string> onFinish)
    {
        // names must be non-null, and so must each element, because ProductIdToInternal lowercases
        // it.
        string[] archiveNames = new string[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            archiveNames[i] = ProductIdToInternal(names[i]);
        }
        process.StartCoroutine(RequestProductsImpl(archiveNames, onFinish));
    }
    
    IEnumerator RequestProductsImpl(string[] names, Action<IgMarket.Product[], string> onFinish)
    {
        while (processQuery)
        {
            yield return null;
        }
        // If the failed event fires, the caller gets a null array and "Failed"; on success, result
        // becomes null and products holds the matched items.
        IgMarket.Product[] products = null;
        string result = "Failed";
        Action itemDataRequestFailedEvent = () =>
        {
            processQuery = false;
        };
        Action<List<string>, List<AmazonItem>> itemDataRequestFinishedEvent = (a, details) =>
        {
            processQuery = false;
            // map[j] becomes the index in details of the item matching names[j], or stays -1.
            // Example: names {item.a, item.b, item.c} and detail skus {item.c, item.a} give map
            // {1, -1, 0} and mapped 2. Products then come out in request order (a, c), and item.b
            // is dropped. A duplicated name needs its own detail entry to be filled, because the
            // map[j] == -1 test skips already-mapped slots.
            int[] map = new int[names.Length];
            for (int i = 0; i < map.Length; i++)
            {
                map[i] = -1;
            }
            int mapped = 0;
            for (int i = 0; i < details.Count; i++)
            {
                for (int j = 0; j < names.Length; j++)
                {
                    if (details[i].sku == names[j] && map[j] == -1)
                    {
                        map[j] = i;
                        mapped++;
                        break;
                    }
                }
            }
            products = new IgMarket.Product[mapped];
            result = null;
            mapped = 0;
            for (int i = 0; i < map.Length; i++)
            {
                int m = map[i];
                if (m < 0)
                    continue;
                AmazonItem d = details[m];
                IgMarket.Product product = new IgMarket.Product();
                products[mapped++] = product;
                // Returns the public id, e.g. sku "item.gold" comes back as "gold".
                product.productIdentifier = InternalProductId(d.sku);
                product.description = d.description;
                product.title = d.title;
                // SplitPrice returns the numeric price and writes the currency code into
                // product.currencyCode through its out parameter.
                product.price = IgSplitPrice.SplitPrice(d.price, out product.currencyCode);
            }
        };
        processQuery = true;
        AmazonIAPManager.itemDataRequestFinishedEvent += itemDataRequestFinishedEvent;
        AmazonIAPManager.itemDataRequestFailedEvent += itemDataRequestFailedEvent;
        AmazonIAP.initiateItemDataRequest (names);
        while (processQuery)
        {
            yield return null;
        }
        AmazonIAPManager.itemDataRequestFinishedEvent -= itemDataRequestFinishedEvent;
        AmazonIAPManager.itemDataRequestFailedEvent -= itemDataRequestFailedEvent;
        if (onFinish != null)
            onFinish(products, result);
    }

    readonly List<string> oldPurchases = new List<string>();
    public string FetchOldPurchase()
    {
        if (oldPurchases.Count == 0)
        {
            return null;
        }
        // Entries are taken from the end of the list, so the most recently added one is returned
        // first; an empty list yields null.
        string name = oldPurchases[oldPurchases.Count - 1];
        oldPurchases.RemoveAt(oldPurchases.Count - 1);
        return name;
    }
    
    public string GetAllTransactionsList()
    {
        return string.Empty;
    }
    
    static string ProductIdToInternal(string id)
    {
        // Lowercases before prefixing, so "Gold" and "gold" map to the same sku "item.gold"; a
        // null id throws.
        return amazonProductPrefix + id.ToLower();
    }
    
    static string InternalProductId(string id)
    {
        // Ids without the prefix pass through unchanged; original casing is not restored, so
        // "Gold" round-trips to "gold".
        if (id.StartsWith(amazonProductPrefix))
        {
            return id.Substring(amazonProductPrefix.Length);
        }
        return id;
    }
}

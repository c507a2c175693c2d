/*
 * Runs the in-app purchase flow: it checks connectivity, initializes IgMarket, requests the
 * product list, turns it into bank items for the player profile, and credits completed purchases.
 * Each product identifier carries its currency and amount: an id containing "COINS" (in any case)
 * means coins and anything else means gems, and the amount is parsed from the text after the last
 * underscore. Every failure goes to errorDel, which receives no description.
 */
using UnityEngine;
using System.Collections.Generic;
using System;


public class IgStoreKit : IgSingletonClassic<IgStoreKit>
{
    static readonly IgLocalizationTag STOREKIT_TITLE_MESSAGE = IgLocTag.STOREKIT_TITLE_MESSAGE;
    static readonly IgLocalizationTag STOREKIT_SUCCESS_GEMS = IgLocTag.STOREKIT_SUCCESS_GEMS;
    static readonly IgLocalizationTag STOREKIT_SUCCESS_COINS = IgLocTag.STOREKIT_SUCCESS_COINS;

    /// <summary>
    /// Makes MyAwake run its body only on the first call.
    /// </summary>
    bool wasAwake;
    public delegate void ErrorDelegate();
    /// <summary>
    /// Called with no arguments on each failure; the description passed to Error is not forwarded.
    /// </summary>
    public ErrorDelegate errorDel;


    void MyAwake()
    {
        if (wasAwake)
            return;
        wasAwake = true;
    }


    public void OnDestroy()
    {
    }


    public void StandartShow()
    {
        MyAwake();
        // With no network, only errorDel fires and IgMarket is never initialized.
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            Error("NO INTERNET");
            return;
        }
        // The callback drains pending purchases again only if payments are available and after the
        // product request is sent.
        IgMarket.Initialize(IgSingletonMonoBehaviourAuto<IgApp>.i, delegate()
                            {
            if (!IgMarket.isAvailable)
            {
                Error(" not can make payments");
                return;
            }
            GetProducts(IgMarket.itemsList);
            FetchOldPurchases();
        });
        // This drain runs right after Initialize is called, whether or not the callback has run
        // yet.
        FetchOldPurchases();
    }

    void FetchOldPurchases()
    {
        // Loops until FetchOldPurchase returns null, crediting each returned id through
        // AddProduct.
        while (true)
        {
            string productIdentifier = IgMarket.FetchOldPurchase();
            if (productIdentifier == null)
                break;

            AddProduct(productIdentifier);
        }
    }

    void Error(string descError)
    {
        if (errorDel != null)
            errorDel();
    }

    void GetProducts(string[] names)
    {
        IgMarket.RequestProducts(names, delegate(IgMarket.Product[] products, string error) {
            if (!String.IsNullOrEmpty(error))
            {
                Error(error);
            }
            else if (products == null || (products.Length <= 0))
            {
                Error("productList is Empty");
            }
            else if (products[0].productIdentifier.ToUpper().Contains("COINS") ||
                    products[0].productIdentifier.ToUpper().Contains("GEMS"))
            {
                List<IgDatabase.BankItem> moneyProds = new List<IgDatabase.BankItem>();
                List<IgDatabase.BankItem> gemsProds = new List<IgDatabase.BankItem>();
                for (int i = 0; i < products.Length; i++)
                {
                    IgDatabase.BankItem bi = new IgDatabase.BankItem();
                    bi.id = products[i].productIdentifier;
                    bi.real_cost = products[i].price;
                    bi.promo = products[i].currencyCode;

                    bi.get_gems = 0;
                    bi.get_coins = 0;
                    // For an id such as "x_coins_500", the last segment "500" gives the amount.
                    string[] seps = products[i].productIdentifier.Split(new string[] {"_"}, System.StringSplitOptions.None);
                    if (products[i].productIdentifier.ToUpper().Contains("COINS"))
                    {
                        bi.get_coins = IgUtils.ParseInt(seps[seps.Length-1]);
                        moneyProds.Add(bi);
                    }
                    else
                    {
                        bi.get_gems = IgUtils.ParseInt(seps[seps.Length-1]);
                        gemsProds.Add(bi);
                    }
                    
                }
                IgPlayerProfile.instance.AddMoney(moneyProds,gemsProds);
            }
            else
            {
                Error("product list contains unknow thing");
            }
        });
    }


    public void AddProduct(String productIdentifier)
    {
        // The stored purchase record is removed before the amount is credited.
        IgPlayerProfile.instance.RemovePurchase(productIdentifier);
        string[] seps = productIdentifier.Split(new string[] {"_"}, System.StringSplitOptions.None);
        int amount = IgUtils.ParseInt(seps[seps.Length-1]);
        IgCurrency ctype;
        if (productIdentifier.ToUpper().Contains("COINS"))
        {
            IgPlayerProfile.instance.AddMoneyMain(amount);
            ctype = IgCurrency.Money;
            IgUtils.SystemMessageBoxOK(IgLocalization.instance.GetString(STOREKIT_TITLE_MESSAGE),
				string.Format(IgLocalization.instance.GetString(STOREKIT_SUCCESS_COINS), amount));
        }
        else
        {
            IgPlayerProfile.instance.AddGemsMain(amount);
            ctype = IgCurrency.Gems;
            IgUtils.SystemMessageBoxOK(IgLocalization.instance.GetString(STOREKIT_TITLE_MESSAGE),
				string.Format(IgLocalization.instance.GetString(STOREKIT_SUCCESS_GEMS), amount));

        }
        // The mission save is flagged and the purchase event fired before the profile is saved.
        IgGame.NeedSaveMission();
        IgGameEvent.Fire(new IgGameEvent.CurrencyPurchase{ type = ctype, amount = amount });
        IgPlayerProfile.instance.Save();
    }
}

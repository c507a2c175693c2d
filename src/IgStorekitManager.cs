/*
 * Singleton component holding a storeKit object; Awake returns false on every path.
 */
using UnityEngine;


public class IgStoreKitManager : IgSingletonMonoBehaviour<IgStoreKitManager>
{
    public GameObject storeKit;

    public override bool Awake()
    {
        if (!base.Awake())
            return false;

        return false;
    }
}

/*
 * Disposable market interface: initialize with a completion callback, buy by name with wait and
 * result callbacks, request products and read past purchases and transactions.
 */
using System;

public interface IgIMarket : IDisposable
{
	void Initialize ( Action onFinish );

	bool	isAvailable		{ get; }
	bool	isWaiting		{ get; }
	string	itemsListFile	{ get; }

	void Purchase ( string name, Action onWait, Action<IgMarket.PurchaseResult> onFinish );
	void RequestProducts ( string[] names, Action<IgMarket.Product[], string> onFinish );
	string FetchOldPurchase ();
	string GetAllTransactionsList ();
}

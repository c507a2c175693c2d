/*
 * Wraps a Java in-app purchase helper behind the IgIMarket interface and drives it from Unity
 * coroutines. Initialize creates the helper and parses the public key, then WaitInitialization
 * polls until setup finishes and loads unconsumed purchases. Each store call follows the same
 * pattern: wait for the shared processQuery lock, send the request to the helper, then poll
 * GetQueryResult once per frame until it is non-empty, fill a Result and release the lock.
 * Purchases are checked against an RSA signature. Product ids are converted between internal and
 * store form on the way in and out.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public class IgAndroidMarket: IDisposable, IgIMarket
{
	public const string itemsListFileName = "google.txt";

	/// <summary>
	/// Java-side helper; null before Initialize and after Dispose, and every store coroutine exits
	/// early while it is null.
	/// </summary>
	AndroidJavaObject		helper;
	/// <summary>
	/// When non-null, ProductIdToAndroid and InternalProductId map this internal id to and from
	/// androidDebugItemId instead of applying the prefix.
	/// </summary>
	static string			debugPurchaseId;

	MonoBehaviour			process;
	/// <summary>
	/// One-at-a-time lock shared by all coroutines: every operation reads its outcome from the same
	/// GetQueryResult call, so each waits while this is true, sets it, and clears it only after a
	/// non-empty result arrives.
	/// </summary>
	bool					processQuery;

	static string			androidProductPrefix = String.Empty;
	static string			androidDebugItemId = "android.test.purchased";

	/// <summary>
	/// Filled by WaitInitialization once setup reports "OK", then emptied one entry at a time by
	/// FetchOldPurchase.
	/// </summary>
	List<PurchaseData>		oldPurchases = new List<PurchaseData>();
	/// <summary>
	/// Static so the static VerifyPurchase can use it; it is set in Initialize, so signatures can
	/// only be checked after that.
	/// </summary>
	static RSAParameters	rsaPublicKey;

	
	public IgAndroidMarket(MonoBehaviour obj)
	{
		process = obj;
	}
	
	static string base64EncodedPublicKey
	{
		get{ return IgAppSettings.GetSettingsString("androidAPIKey");}
	}

	#region IgIMarket implementation

	/// <summary>
	/// The helper is created only once; later calls skip that and just start another wait for the
	/// setup result.
	/// </summary>
	public void Initialize(Action onFinish)
	{
		if (helper == null)
		{
			using (var pluginClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
			{
				using (var activity = pluginClass.GetStatic<AndroidJavaObject>("currentActivity"))
				{
					// StartSetup begins an asynchronous setup whose outcome is later read through
					// GetSetupResult; an empty string there means it is still pending.
					helper = new AndroidJavaObject("ru.dalvivio.InAppPurchaseHelper", activity, base64EncodedPublicKey);
					helper.Call("EnableDebugLogging", true);
					helper.Call("StartSetup");
				}
			}

			rsaPublicKey = IgCryptography.RSAParametersFromPublicKeyInfo(base64EncodedPublicKey);
		}

		process.StartCoroutine(WaitInitialization(onFinish));
	}

	/// <summary>
	/// Calls onFinish whether or not setup succeeded; callers check isAvailable afterwards.
	/// </summary>
	IEnumerator WaitInitialization(Action onFinish)
	{
		// ждем освобождения очереди
		while (processQuery)
			yield return null;

		// захватываем очередь
		processQuery = true;

		// ждем результата инициализации
		while (String.IsNullOrEmpty(setupResult()))
			yield return null;

		// освобождаем очередь
		processQuery = false;

		// The lock was released just above because QueryPurchases takes it itself and would
		// otherwise wait forever.
		if (isAvailable)
		{
			Result res = new Result();
			yield return process.StartCoroutine(QueryPurchases(oldPurchases, res));
		}
		
		if (onFinish != null)
			onFinish();
	}

	public void Dispose()
	{
		if (helper == null)
			return;

		helper.Dispose();
		helper = null;
	}

	public string itemsListFile
	{
		get { return IgAndroidMarket.itemsListFileName; }
	}

	public bool isAvailable
	{
		get { return setupResult() == "OK"; }
	}

	public bool isWaiting
	{
		get { return processQuery;	}
	}

	/// <summary>
	/// Returns the text "null" when there is no helper, so isAvailable is false and the polling
	/// loop in WaitInitialization still ends.
	/// </summary>
	string setupResult()
	{
		if (helper == null)
			return "null";

		return helper.Call<string>("GetSetupResult");
	}
	
	#endregion
	
	public struct ItemDetails
	{
		public string productId;
		public string type;
		public string price;
		public string title;
		public string description;

		// json format {\"productId\":\"gem050\",\"type\":\"inapp\",\"price\":\"money\",\"title\":\"gem050\",\"description\":\"gem 050\"}
		public bool FromJSON(string json)
		{
			if (String.IsNullOrEmpty(json))
				return false;
			
			Hashtable dataTable = MiniJSON.jsonDecode(json) as Hashtable;
			if (dataTable == null)
				return false;

			// Missing keys or non-string values leave the field null while the method still
			// returns true.
			productId = dataTable["productId"] as string;
			type = dataTable["type"] as string;
			price = dataTable["price"] as string;
			title = dataTable["title"] as string;
			description = dataTable["description"] as string;
			return true;
		}
	}

	/// <summary>
	/// One owned purchase as reported by the helper: the JSON fields, the signature, the name from
	/// GetPurchaseName and whether the signature matched.
	/// </summary>
	public struct PurchaseData
	{
		public string orderId;
		public string packageName;
		public string productId;
		public string purchaseTime;
		public string purchaseState;
		public string developerPayload;
		public string purchaseToken;

		public string signature;

		public string name;
		public bool verified;

		public bool Setup(string data, string sign)
		{
			signature = sign;
			// Verification runs on the raw data string, which is what the signature covers, before
			// any parsing; a parse failure returns false even if verified was set.
			verified = VerifyPurchase(data, signature);

			if (String.IsNullOrEmpty(data))
				return false;
			
			Hashtable dataTable = MiniJSON.jsonDecode(data) as Hashtable;
			if (dataTable == null)
				return false;

			orderId = dataTable["orderId"] as string;
			packageName = dataTable["packageName"] as string;
			productId = dataTable["productId"] as string;
			purchaseTime = dataTable["purchaseTime"] as string;
			purchaseState = dataTable["purchaseState"] as string;
			developerPayload = dataTable["developerPayload"] as string;
			purchaseToken = dataTable["purchaseToken"] as string;

			return true;
		}
	}

	/// <summary>
	/// Shared output of the coroutines: it starts as a failure with "error call", which stays if
	/// the coroutine exits early, otherwise success is true only for "OK" and error holds the
	/// helper's result string.
	/// </summary>
	public class Result
	{
		public bool success;
		public string error;
	}

	public IEnumerator QueryItemsDetails(string[] items, List<ItemDetails> details, Result result)
	{
		result.success = false;
		result.error = "error call";
		details.Clear();

		// These early exits leave result at its failure value and never touch the lock.
		if (items.Length == 0)
			yield break;
		if (helper == null)
			yield break;
		if (!isAvailable)
			yield break;

		while (processQuery)
			yield return null;
		processQuery = true;

		helper.Call("ClearItemsList");
		foreach (string id in items)
			helper.Call("AddItemToList", id);
		
		helper.Call("QueryItemsDetails");

		// An empty result means the request is still pending, so the loop yields one frame and
		// asks again.
		for (;;)
		{
			string res = helper.Call<string>("GetQueryResult");
			if (String.IsNullOrEmpty(res))
			{
				yield return null;
				continue;
			}
			
			result.success = res == "OK";
			result.error = res;
			if (result.success)
			{
				int number = helper.Call<int>("GetNumberItemsDetails");
				for (int i = 0; i < number; ++i)
				{
					ItemDetails item = new ItemDetails();
					if (item.FromJSON(helper.Call<string>("GetItemsDetails", i)))
						details.Add(item);
					else
					{
						// A malformed entry marks the whole query failed but the loop keeps going,
						// so the valid entries stay in details.
						result.success = false;
						result.error = "Error JSON format";
					}
				}
			}

			processQuery = false;
			yield break;
		}
	}

	/// <summary>
	/// Same flow as QueryItemsDetails; the purchase list is read from the helper only after it
	/// reports "OK".
	/// </summary>
	public IEnumerator QueryPurchases(List<PurchaseData> purchases, Result result)
	{
		result.success = false;
		result.error = "error call";
		purchases.Clear();

		if (helper == null)
			yield break;
		if (!isAvailable)
			yield break;

		while (processQuery)
			yield return null;
		processQuery = true;

		helper.Call("QueryPurchases");

		for (;;)
		{
			string res = helper.Call<string>("GetQueryResult");
			if (String.IsNullOrEmpty(res))
			{
				yield return null;
				continue;
			}

			result.success = res == "OK";
			result.error = res;
			if (result.success)
			{
				if (!GetPurchases(purchases))
				{
					result.success = false;
					result.error = "Error JSON format";
				}
			}

			processQuery = false;
			yield break;
		}
	}

	/// <summary>
	/// Reads the purchase set the helper holds from its last query without taking the lock, so it
	/// must run right after a query or purchase has completed. Entries with a bad signature are
	/// dropped without lowering success, while a JSON failure sets success to false and the loop
	/// goes on.
	/// </summary>
	bool GetPurchases(List<PurchaseData> purchases)
	{
		bool success = true;
		int number = helper.Call<int>("GetNumberPurchases");
		for (int i = 0; i < number; ++i)
		{
			PurchaseData item = new PurchaseData();
			item.name = helper.Call<string>("GetPurchaseName", i);
			if (item.Setup(helper.Call<string>("GetPurchaseData", i), helper.Call<string>("GetPurchaseSignature", i)))
			{
				if (!item.verified)
				{
					// NOTE никакие действия не принимаются
				}
				else
					purchases.Add(item);
			}
			else
				success = false;
		}
		
		return success;
	}

	// item - id товара
	// token - PurchaseData.purchaseToken
	// обязательно вызывать после выдачи a не после покупки - для того чтобы предотвратить потерю денег если выдача приза прервалась, то попытка выдачи продолжится в следующий раз при входе в приложение
	public IEnumerator ConsumeItem(string item, string token, Result result)
	{
		result.success = false;
		result.error = "error call";

		if (helper == null)
			yield break;
		if (!isAvailable)
			yield break;

		while (processQuery)
			yield return null;
		processQuery = true;

		helper.Call("ConsumeItem", item, token);

		for (;;)
		{
			string res = helper.Call<string>("GetQueryResult");
			if (String.IsNullOrEmpty(res))
			{
				yield return null;
				continue;
			}
			
			result.success = res == "OK";
			result.error = res;
			
			processQuery = false;
			yield break;
		}
	}

	// item - id товара в консоли
	// extraData - строка которая попадет в поле PurchaseData.developerPayload
	public IEnumerator PurchaseItem(string item, string extraData, Result result)
	{
		result.success = false;
		result.error = "error call";
			
		if (helper == null)
			yield break;
		if (!isAvailable)
			yield break;
		
		while (processQuery)
			yield return null;
		processQuery = true;

		using (var pluginClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
		{
			using (var activity = pluginClass.GetStatic<AndroidJavaObject>("currentActivity"))
			{
					helper.Call("PurchaseItem", activity, item, extraData);
			}
		}
		
		for (;;)
		{
			string res = helper.Call<string>("GetQueryResult");
			if (String.IsNullOrEmpty(res))
			{
				yield return null;
				continue;
			}

			result.success = res == "OK";
			result.error = res;

			processQuery = false;
			yield break;
		}
	}

	/// <summary>
	/// RSA check with SHA1 over the UTF-8 bytes of data, using the Base64-decoded signature and the
	/// key parsed in Initialize; empty input or any exception gives false.
	/// </summary>
	static bool VerifyPurchase(string data, string signature)
	{
		if (String.IsNullOrEmpty(data))
			return false;
		if (String.IsNullOrEmpty(signature))
			return false;

		try
		{
			byte[] sig = Convert.FromBase64String(signature);
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
			{
				rsa.ImportParameters(rsaPublicKey);
				var hashalg = HashAlgorithm.Create("SHA1");
				return rsa.VerifyData(new UTF8Encoding().GetBytes(data), hashalg, sig);
			}
		}
		catch (CryptographicException)
		{
			return false;
		}
		catch (FormatException)
		{
			return false;
		}
		catch (System.Exception)
		{
			return false;
		}
	}

	#region IgIMarket implementation

	public void Purchase(string name, Action onWait, Action<IgMarket.PurchaseResult> onFinish)
	{
		process.StartCoroutine(PurchaseImpl(ProductIdToAndroid(name), onWait, onFinish));
	}

	/// <summary>
	/// name is already the store id here. Outcomes: "CANCEL" maps to Cancel and any other failure
	/// maps to Error. After a success the purchase set must hold exactly one entry with this id.
	/// onWait is called before consuming, and Good is reported only if the consume succeeds.
	/// </summary>
	IEnumerator PurchaseImpl(string name, Action onWait, Action<IgMarket.PurchaseResult> onFinish)
	{
		Result res = new Result();
		yield return process.StartCoroutine(PurchaseItem(name, String.Empty, res));
		
		if (!res.success)
		{
			if (res.error == "CANCEL")
			{
				if (onFinish != null)
					onFinish(IgMarket.PurchaseResult.Cancel);
			}
			else
			{
				if (onFinish != null)
					onFinish(IgMarket.PurchaseResult.Error);
			}

			yield break;
		}
		
		List<PurchaseData> purchases = new List<PurchaseData>();
		if (!GetPurchases(purchases))
		{
			if (onFinish != null)
				onFinish(IgMarket.PurchaseResult.Error);
			yield break;
		}
		
		if (purchases.Count != 1)
		{
			if (onFinish != null)
				onFinish(IgMarket.PurchaseResult.Error);
			yield break;
		}

		if (purchases[0].productId != name)
		{
			if (onFinish != null)
				onFinish(IgMarket.PurchaseResult.Error);
			yield break;
		}
		
		if (onWait != null)
			onWait();
		
		res = new Result();
		yield return process.StartCoroutine(ConsumeItem(name, purchases[0].purchaseToken, res));
		
		if (onFinish != null)
			onFinish(res.success  ? IgMarket.PurchaseResult.Good : IgMarket.PurchaseResult.Error);
	}

	/// <summary>
	/// Converts each id to store form; a null names array throws here before any coroutine starts.
	/// </summary>
	public void RequestProducts(string[] names, Action<IgMarket.Product[], string> onFinish)
	{
		string[] str = new string[names.Length];
		for (int i = 0; i < names.Length; i++)
			str [i] = ProductIdToAndroid (names [i]);

		process.StartCoroutine(RequestProductsImpl(str, onFinish));
	}

	IEnumerator RequestProductsImpl(string[] names, Action<IgMarket.Product[], string> onFinish)
	{
		List<ItemDetails> itemsDetails = new List<ItemDetails> ();
		Result res = new Result();
		yield return process.StartCoroutine(QueryItemsDetails(names, itemsDetails, res));
		
		if (!res.success)
		{
			if (onFinish != null)
				onFinish(null, res.error);
			
			yield break;
		}
		
		var products = new IgMarket.Product[itemsDetails.Count];
		for (int i = 0; i < itemsDetails.Count; ++i)
		{
			products[i] = new IgMarket.Product();
			// Ids are mapped back to internal form. SplitPrice splits a price such as "30 RUB"
			// into price "30" and currencyCode "RUB".
			products[i].productIdentifier = InternalProductId(itemsDetails[i].productId);
			products[i].description = itemsDetails [i].description;
			products[i].title = itemsDetails [i].title;
			products[i].price = IgSplitPrice.SplitPrice (itemsDetails [i].price, out products [i].currencyCode);
		}

		if (onFinish != null)
			onFinish(products, null);
	}
	
	/// <summary>
	/// Takes the newest stored purchase and returns its internal id at once; the consume runs in
	/// the background and its result is not reported.
	/// </summary>
	public string FetchOldPurchase()
	{
		if (oldPurchases.Count == 0)
			return null;
		
		PurchaseData item = oldPurchases[oldPurchases.Count - 1];
		oldPurchases.RemoveAt(oldPurchases.Count - 1);
		
		process.StartCoroutine(FetchOldPurchaseImpl(item));
		return InternalProductId(item.productId);
	}
	
	IEnumerator FetchOldPurchaseImpl(PurchaseData item)
	{
		Result res = new Result();
		yield return process.StartCoroutine(ConsumeItem(item.productId, item.purchaseToken, res));
	}

	public string GetAllTransactionsList()
	{
		return string.Empty;
	}

	#endregion

	/// <summary>
	/// With the prefix at its empty starting value, "GEMS_050" becomes "gems_050"; a null id
	/// throws.
	/// </summary>
	static string ProductIdToAndroid(string id)
	{
		if (debugPurchaseId != null)
		{
			if (id == debugPurchaseId)
				return androidDebugItemId;
		}
		
		return androidProductPrefix + id.ToLower();
	}
	
	/// <summary>
	/// The inverse holds only up to case: "gems_050" stays lower case because ToLower is not
	/// undone.
	/// </summary>
	static string InternalProductId(string id)
	{
		if (debugPurchaseId != null)
		{
			if (id == androidDebugItemId)
				return debugPurchaseId;
		}
		
		if (id.StartsWith(androidProductPrefix))
			return id.Substring(androidProductPrefix.Length);
		return id;
	}
}

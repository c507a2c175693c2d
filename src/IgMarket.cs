using System;
using System.Collections;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

public interface IgIMarket : IDisposable
{
	void Initialize(Action onFinish);

	string itemsListFile { get; }
	bool isAvailable { get; }
	bool isWaiting { get; }

	void Purchase(string name, Action onWait, Action<IgMarket.PurchaseResult> onFinish);

	void RequestProducts(string[] names, Action<IgMarket.Product[], string> onFinish);
	string FetchOldPurchase();
	string GetAllTransactionsList();
}

public static class IgMarket
{
	public const string itemsListDefault = "Data/itemslist.json"; // что загружаем если нет списка ни в магазине ни на сервере
	public const string itemsListURL = "http://t1.market.example/MarketItems/v20/"; // куда ходим за списком

	const string itemsListStoreKey = "MARKET_ITEMS"; // где храним данные в PlayerPrefs
	const string itemsListStoreKeyDate = "MARKET_ITEMS_DATE"; // где храним дату обновления в PlayerPrefs

	public static string[] itemsList { get; private set; }
	public static Product[] productList { get; private set; }
	
	static Hashtable itemsLocalization; // хранит локализацию для покупок
	static Hashtable itemsIcons; // хранит индекс иконки для покупки
	static Texture[] iconsList; // массив иконок покупок
	
	static IgIMarket market = null;

	public static void Initialize(MonoBehaviour obj, Action onFinish)
	{
		if (market != null)
		{
			if (onFinish != null)
				onFinish();
			return;
		}
		
#if (UNITY_EDITOR)
		market = new IgEditorMarket();
#elif (UNITY_ANDROID)
		market = new IgAndroidMarket(obj);
#endif
		
		if (market == null)
		{
			if (onFinish != null)
				onFinish();
			return;
		}

		IgApp.i.onQuit += () =>
		{
			if (market != null)
			{
				market.Dispose();
				market = null;
			}
		};
		IgLocalization.i.onLoadDictionary += language => SetupLocalization(language);

		obj.StartCoroutine(InitializationImpl(obj, onFinish));
	}
	
	static void DestroyIcons()
	{
		if (iconsList == null)
			return;
		
		for (int i = 0; i < iconsList.Length; ++i)
			IgUtils.SafeDestroy(ref iconsList[i]);
		
		iconsList = null;
	}

	static bool ParseItemsList(string data)
	{
		if (data == null)
			return false;

		Hashtable dataTable = MiniJSON.jsonDecode(data) as Hashtable;
		if (dataTable == null)
			return false;

		// название товаров
		ArrayList itemsListStr = dataTable["items"] as ArrayList;
		if (itemsListStr == null)
			return false;
		itemsList = new string[itemsListStr.Count];
		for (int i = 0; i < itemsListStr.Count; ++i)
		{
			itemsList[i] = itemsListStr[i] as string;
			if (itemsList[i] == null)
				return false;
		}

		// расшифровка товаров. продукты отдельные для того чтобы при первом запуске apk работал программный интерфейс
		productList = null;
		ArrayList products = dataTable["products"] as ArrayList;
		if (products != null)
		{
			productList = new Product[products.Count];
			for (int i = 0; i < products.Count; ++i)
			{
				productList[i] = new Product();
				Hashtable pr = products[i] as Hashtable;
				if (pr == null)
					continue;
				productList[i].productIdentifier = pr["id"] as string;
				productList[i].price = pr["price"] as string;
				productList[i].currencyCode = pr["currency"] as string;
			}
		}

		// локализации
		itemsLocalization = dataTable["localization"] as Hashtable;
		
		// список соответствий индекса товара и иконки
		itemsIcons = dataTable["iconsIndex"] as Hashtable;

		// список иконок
		DestroyIcons();
		ArrayList itemsIconsList = dataTable["icons"] as ArrayList;
		if (itemsIconsList != null)
		{
			iconsList = new Texture[itemsIconsList.Count];
			for (int i = 0; i < itemsIconsList.Count; ++i)
			{
				string iconData = itemsIconsList[i] as string;
				if (iconData == null)
					continue;
				
				byte[] data1;
				try
				{
					data1 = System.Convert.FromBase64String(iconData);
				}
				catch
				{
					continue;
				}
				
				Texture2D texture = new Texture2D(4, 4, TextureFormat.RGB24, false);
				texture.name = "Market image";
				texture.filterMode = FilterMode.Bilinear;
				
				if (!texture.LoadImage(data1))
				{
					IgUtils.SafeDestroy(ref texture);
					continue;
				}
				
				iconsList[i] = texture;
			}
		}

		return true;
	}
	
	static IEnumerator InitializationImpl(MonoBehaviour obj, Action onFinish)
	{
		string url = IgMarket.itemsListURL + market.itemsListFile;
		string modifiedDate = PlayerPrefs.GetString(itemsListStoreKeyDate);
		IgWeb request = new IgWeb(url, null, null, modifiedDate);
		yield return obj.StartCoroutine(request.Wait());

		bool filled = false;

		if (String.IsNullOrEmpty(request.error))
		{
			try
			{
				var enc = new System.Text.UnicodeEncoding(false, true, true);
				string data = enc.GetString(request.bytes);
				data = data.TrimStart((char)65279); // убираем BOM
				if (!ParseItemsList(data))
					throw new System.Exception("Parse error");
				
				// успешно распарсили список и иконки
				filled = true;
				
				// сохраняем список
				PlayerPrefs.SetString(itemsListStoreKey, data);
				
				// запоминаем дату создания
				if (request.responseHeaders != null)
				{
					string lastModified = request.responseHeaders.Get("LAST-MODIFIED");
					if (lastModified != null)
						PlayerPrefs.SetString(itemsListStoreKeyDate, lastModified);
				}
			}
			catch (System.Exception)
			{
			}
		}

		if (!filled)
		{
			// пробуем загрузить список из PlayerPrefs так как список иконок нет смысла качать снова то можно грузить ТОЛЬКО список
			string stored = PlayerPrefs.GetString(itemsListStoreKey);
			if (ParseItemsList(stored))
				filled = true;
		}

		if (!filled)
		{
			itemsIcons = null;
			
			// пробуем загрузить из стандартного файла в ресурсах
			string asset = IgUtils.LoadTextResource(itemsListDefault);
			if (asset == null || !ParseItemsList(asset))
			{
				itemsList = new string[0];
				productList = null;
			}
		}

		// грузим language
		SetupLocalization(IgLocalization.i.currentLanguage);
		
		market.Initialize(onFinish);
	}
	
	#region IgMarket implementation
	
	public static bool isAvailable
	{
		get { return market != null && market.isAvailable; }
	}
	
	public static bool isWaiting
	{
		get { return market != null && market.isWaiting; }
	}
	
	// name - id товара в консоли
	public enum PurchaseResult
	{
		Good = 0, 
		Cancel,
		Error
	}
	
	public static void Purchase(string name, Action onWait, Action<IgMarket.PurchaseResult> onFinish)
	{
		if (!isAvailable)
		{
			if (onFinish != null)
				onFinish(PurchaseResult.Error);
			return;
		}
		market.Purchase(name, onWait, onFinish);
	}
	
	// names - id товаров в консоли
	public class Product
	{
		public string productIdentifier; // id товара (без INTERNAL_)
		public string title;
		public string description;
		public string price; // стоимость товара
		public string currencyCode; // код валюты GBP USD RUB
	}
	
	// запрос информации о товарах от магазина, результат в onFinish
	public static void RequestProducts(string[] names, Action<IgMarket.Product[], string> onFinish)
	{
		if (!isAvailable)
		{
			if (onFinish != null)
				onFinish(null, "Unavailable");
			return;
		}
		
		market.RequestProducts(names, onFinish);
	}
	
	public static string FetchOldPurchase()
	{
		if (!isAvailable)
			return null;
		
		return market.FetchOldPurchase();
	}

	public static string GetAllTransactionsList()
	{
		if (!isAvailable)
			return string.Empty;
		
		return market.GetAllTransactionsList();
	}

	#endregion

	#region Панель пополнения счета

	public static void SetupLocalization(string id)
	{
		if (itemsLocalization == null)
			return;
		
		Hashtable data = itemsLocalization[id] as Hashtable;
		if (data == null)
			return;
		
		IgLocalization.i.SetTags(data);
	}
	
	public static Texture GetItemIconTexture(string id)
	{
		if (itemsIcons == null)
			return null;
		
		string index = itemsIcons[id] as string;
		if (index == null)
			return null;
		
		int i;
		try
		{
			i = Int32.Parse(index);
		}
		catch
		{
			return null;
		}
		
		if (iconsList == null || i < 0 || i >= iconsList.Length)
			return null;
		
		return iconsList[i];
	}
	
	static string ItemNameByID(string id)
	{
		// вообще будет равно COINS_1 тут проверка на случай новых названий
		int pos = id.LastIndexOf('_');
		if (pos < 0)
			return  id;

		string currency = "COINS_";
		if (id.ToUpper().Contains("GEMS"))
			currency = "GEMS_";

		// COINS_5 COINS_4
		return currency + IgUtils.ParseInt(id.Substring(pos + 1)).ToString();
	}
	
	public static IgLocalizationTag LocalizationItemNameByID(string id)
	{
		return new IgLocalizationTag("NAME_" + ItemNameByID(id).ToUpper());
	}

	#endregion
}

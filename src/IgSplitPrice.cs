/// <summary>
/// Splits a store price string into amount and currency, where the amount runs from the first digit
/// to the last digit. For "30 RUB" the digits end at index 2, giving "30" and currency "RUB". For
/// "RUB 30.2" they start at index 4 and reach the end, giving "30.2" and "RUB". Strings with text
/// on both sides, or with no digits, come back unchanged with an empty currency.
/// </summary>
public static class IgSplitPrice
{
	static bool isPriceSymbol(char c)
	{
		return c >= '0' && c <= '9';
	}
	
	// out - код валюты
	// возвращает цену, без валюты
	public static string SplitPrice(string id, out string currency)
	{
		currency = string.Empty;

		if (id == null)
			return id;
		
		int firstDigit = -1;
		for (int i = 0; i < id.Length; ++i)
		{
			if (isPriceSymbol(id[i]))
			{
				firstDigit = i;
				break;
			}
		}
		
		if (firstDigit < 0)
			return id;
		
		int lastDigit = -1;
		for (int i = id.Length - 1; i >= 0; --i)
		{
			if (isPriceSymbol(id[i]))
			{
				lastDigit = i;
				break;
			}
		}
		
		if (lastDigit < 0)
			return id;
		
		lastDigit++;
		
		if (firstDigit == 0)
		{
			if (lastDigit < id.Length)
			{
				currency = id.Substring(lastDigit).Trim(' ');
				return id.Substring(0, lastDigit);
			}
		}
		else if (lastDigit == id.Length && firstDigit > 0)
		{
			currency = id.Substring(0, firstDigit).Trim(' ');
			return id.Substring(firstDigit);
		}
		
		return id;
	}
	
	static void TestSplitPrice()
	{
		string price, currency;
		
		price = SplitPrice("RUB 30.2", out currency);
		price = SplitPrice("RUB 30", out currency);
		price = SplitPrice("30 RUB", out currency);
		price = SplitPrice("30.0 RUB", out currency);
		currency = price;
	}
}

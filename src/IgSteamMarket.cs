/*
 * Holds the Steam items list file name and turns a price string into hundredths.
 */
using System;
using UnityEngine;

//! document https://partner.steamgames.com/doc/features/microtransactions/implementation
public class IgSteamMarket
{
	public const string itemsListFileName = "steam.txt";

	static readonly IgLocalizationTag languagesTags = IgLocTag.LANGUAGE_TAGS;

	public IgSteamMarket()
	{
		
	}

	// перерабатывает стринговую цену в копейки без разбора валюты 287.50 => 28750
	// если цена некорректна то вернет 0
	public static int ConvertPrice(string price)
	{
		if (price == null)
			return 0;

		// A comma takes priority over a dot: in "1,234.56" the fraction "234.56" fails to parse
		// and the result is 0.
		int index = price.IndexOf(',');
		if (index < 0)
			index = price.IndexOf('.');

		if (index < 0)
		{
			int integer;
			if (!Int32.TryParse(price, out integer))
				return 0;

			return integer * 100;
		}

		int rub;
		if (!Int32.TryParse(price.Substring(0, index), out rub))
			return 0;

		string fraction = price.Substring(index + 1);
		int kop;
		if (!Int32.TryParse(fraction, out kop))
			return 0;

		// One fractional digit means tenths: "12.5" gives 5, then 50, for a result of 1250; a
		// negative fraction such as "-5" fails the range check.
		if (fraction.Length == 1)
			kop *= 10;

		if (kop < 0 || kop >= 100)
			return 0;

		return rub * 100 + kop;
	}
	
}

/// <summary>
/// Game-wide helpers for rewards.
/// </summary>
public static class IgGameManager
{
	/// <summary>
	/// The icon tag of a reward type: "coins" and "gems" give their currency icon, a shop item id
	/// is its own icon tag.
	/// </summary>
	public static string ParseSpriteType(string type)
	{
		switch (type)
		{
		case "coins":
			return IgCurrencyConverter.IconTagByPrice(IgCurrency.Money);
		case "gems":
			return IgCurrencyConverter.IconTagByPrice(IgCurrency.Gems);
		}
		return type;
	}
}

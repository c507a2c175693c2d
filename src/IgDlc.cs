using UnityEngine;

/// <summary>
/// Содержит список покупаемых DLC.
/// </summary>
public static class IgDLC
{
	public const uint MissionPackSomali = 10000000u;

	public const uint CharacterScout2 = 10000001u;

	public const uint CharacterMachinegun2 = 10000002u;

	public const uint CharacterSniper2 = 10000003u;

	public const uint AmmunitionCity = 10000004u;

	public const uint AmmunitionDesert = 10000005u;

	public const uint AmmunitionExtraWeapon = 10000006u;

	/// <summary>
	/// Символы компиляции всех учтенных DLC.
	/// </summary>
	public static readonly string[] Defines =
	{
		"ENABLE_DLC_SOMALI",
		"ENABLE_DLC_SCOUT2",
		"ENABLE_DLC_SNIPER2",
		"ENABLE_DLC_MACHINEGUN2",
		"ENABLE_DLC_CITY",
		"ENABLE_DLC_DESERT",
		"ENABLE_DLC_EXTRA",
	};

	/// <summary>
	/// Проверяет, является ли идентификатор идентификатором DLC.
	/// </summary>
	/// <param name="appID">Идентификатор приложения или DLC.</param>
	/// <returns>True - идентификатор относится к DLC.</returns>
	public static bool IsDLC(uint appID)
	{
		// At present no id is treated as an add-on.
		return false;
	}

	/// <summary>
	/// Проверяет, если идентификатор относится к DLC, включен ли он в данной билд игры.
	/// </summary>
	/// <returns>True - идентификатор не относится к DLC или компоненты DLC включены в данный билд игры.</returns>
	public static bool CheckDLC(uint appID)
	{
		// Always returns true, whether or not the id is an add-on.
		if (!IsDLC(appID))
			return true;
		return true;
	}
}

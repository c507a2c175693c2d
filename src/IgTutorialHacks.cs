using System;

/// <summary>
/// Switches with which a tutorial script narrows what the player may do: each block flag turns one
/// kind of input or game reaction off while it is set. The flags are static and shared by the whole
/// game; the mission loader clears them (ResetAll) whenever a mission is loaded or left.
/// </summary>
[SaveGameSerialize]
public class IgTutorialHacks
{
	// input and selection
	public static bool blockInput;
	public static bool blockUnitSelect;
	public static bool blockAllySelect;
	public static bool blockEnemySelect;
	public static bool blockAutoSelectAlly;
	public static bool blockEnemySelector;

	// camera
	public static bool blockCameraMove;
	public static bool blockCameraZoom;
	public static bool blockMoveCameraByButtons;

	// movement
	public static bool blockUnitMove;
	public static bool blockCellSelect;
	public static bool blockMoveByButtons;
	public static bool blockInterruptFollow;

	// unit buttons
	public static bool blockAllyUnitsSwipeButton;
	public static bool blockAllyUnitTapButton;
	public static bool blockAllyUnitDoubleTapButton;
	public static bool blockEnemyUnitTapButton;
	public static bool blockEnemyUnitDoubleTapButton;
	public static bool hideButtonTeamUnits;
	public static bool hideButtonUnitSkillB;

	// actions
	public static bool blockUnitAttack;
	public static bool blockUnitSkillA;
	public static bool blockUnitSkillB;
	public static bool blockUnitItem;
	public static bool blockReturnFire;
	public static bool blockSpendActionPoints;
	public static bool blockNextTurn;

	// information shown on the field
	public static bool blockCellsInfo;
	public static bool blockAllyPathInfo;
	public static bool blockAttackRange;
	public static bool blockCloseAttackInfo;
	public static bool blockUnitInfo;
	public static bool blockToolTips;
	public static bool blockHints;

	// game services
	public static bool blockShop;
	public static bool blockMissionSave;
	public static bool blockLoot;
	public static bool blockBonusLoot;

	/// <summary>
	/// The only unit the player may select, or null for any.
	/// </summary>
	public static IgUnit selectableUnit;

	/// <summary>
	/// The only cell the player may select, or null for any.
	/// </summary>
	public static IgCoord? selectableCell;

	/// <summary>
	/// Called when the player tries an action that a flag blocks.
	/// </summary>
	public static Action OnTryBlocked;

	/// <summary>
	/// Blocks all player input and actions, the pick of selectableCell too. Information display,
	/// hints, tooltips, the shop, saving, loot and action point costs keep their current settings.
	/// </summary>
	public static void SetAll()
	{
		SetInput(true);
		selectableCell = null;
	}

	/// <summary>
	/// Clears every flag and selection restriction.
	/// </summary>
	public static void ResetAll()
	{
		SetInput(false);
		BlockAllCellsInfo(false);

		blockMoveCameraByButtons = false;
		blockSpendActionPoints = false;
		blockUnitInfo = false;
		blockToolTips = false;
		blockHints = false;
		blockShop = false;
		blockMissionSave = false;
		blockLoot = false;
		blockBonusLoot = false;
		hideButtonTeamUnits = false;
		hideButtonUnitSkillB = false;

		selectableUnit = null;
		selectableCell = null;
	}

	/// <summary>
	/// Lets the player give the selected unit a move order (to selectableCell when it is set).
	/// </summary>
	public static void AllowWalk()
	{
		blockInput = false;
		blockUnitMove = false;
		blockCellSelect = false;
		blockInterruptFollow = false;
	}

	/// <summary>
	/// Hides or shows again the cell highlights: movement cells, the ally's path, attack range and
	/// close attack marks.
	/// </summary>
	public static void BlockAllCellsInfo(bool block)
	{
		blockCellsInfo = block;
		blockAllyPathInfo = block;
		blockAttackRange = block;
		blockCloseAttackInfo = block;
	}

	/// <summary>
	/// A skill of a player's unit is blocked while its button kind is blocked and the player is in
	/// control; skills that the script itself uses during a cutscene (input off) are not blocked.
	/// </summary>
	public static bool IsSkillBlocked(IgSkill skill)
	{
		if (skill == null || skill.owner == null)
			return false;
		if (!IgCombat.isInstantiated || !IgCombat.i.IsControledByPlayer(skill.owner) || IgCombat.i.side != skill.owner.side)
			return false;
		if (IgInput.isInstantiated && !IgInput.i.IsEnabled)
			return false;

		switch (skill.type)
		{
			case IgSkill.Type.Primary:
				return blockUnitAttack;
			case IgSkill.Type.SecondaryA:
				return blockUnitSkillA;
			case IgSkill.Type.SecondaryB:
				return blockUnitSkillB;
		}
		return false;
	}

	static void SetInput(bool block)
	{
		blockInput = block;
		blockUnitSelect = block;
		blockAutoSelectAlly = block;
		blockEnemySelector = block;
		blockCameraMove = block;
		blockCameraZoom = block;
		blockUnitMove = block;
		blockCellSelect = block;
		blockMoveByButtons = block;
		blockInterruptFollow = block;
		blockAllyUnitsSwipeButton = block;
		blockAllyUnitTapButton = block;
		blockAllyUnitDoubleTapButton = block;
		blockEnemyUnitTapButton = block;
		blockEnemyUnitDoubleTapButton = block;
		blockUnitAttack = block;
		blockUnitSkillA = block;
		blockUnitSkillB = block;
		blockUnitItem = block;
		blockReturnFire = block;
		blockNextTurn = block;
	}
}

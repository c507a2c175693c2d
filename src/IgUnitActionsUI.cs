using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The action bar of the battle screen: a button for the active ally and one for the targeted
/// enemy (opening their info), and the skill buttons of the active ally. The right-hand buttons
/// hold the skills used on a target (primary, secondary A and the other skills, such as
/// resurrection); the left-hand ones hold secondary B.
/// </summary>
public class IgUnitActionsUI : MonoBehaviour
{
	public UIPanel panel;

	public IgUnitActionButton allyButton;
	public IgUnitActionButton enemyButton;
	public IgUnitActionButton[] leftSkillButtons = new IgUnitActionButton[0];
	public IgUnitActionButton[] rightSkillButtons = new IgUnitActionButton[0];

	IgSkill[] leftSkills = new IgSkill[0];
	IgSkill[] rightSkills = new IgSkill[0];

	bool panelIn = true;

	/// <summary>
	/// The buttons' gestures (IgUnitActionButton.SetupActions): a skill button uses its skill with a
	/// tap and shows the skill's info while held; a unit button brings its unit into view with a tap
	/// and opens the unit's info screen with a double tap.
	/// </summary>
	void Start()
	{
		for (int i = 0; i < leftSkillButtons.Length; ++i)
			SetupSkillButton(leftSkillButtons[i], true, i);
		for (int i = 0; i < rightSkillButtons.Length; ++i)
			SetupSkillButton(rightSkillButtons[i], false, i);

		if (allyButton != null)
			allyButton.SetupActions(() => OnUnitTap(true), () => OnUnitDoubleTap(true));
		if (enemyButton != null)
			enemyButton.SetupActions(() => OnUnitTap(false), () => OnUnitDoubleTap(false));
	}

	void SetupSkillButton(IgUnitActionButton button, bool left, int index)
	{
		if (button != null)
			button.SetupActions(() => UseSkill(left ? GetLeftButtonSkill(index) : GetRightButtonSkill(index)),
				show => ShowSkillInfo(button, left ? GetLeftButtonSkill(index) : GetRightButtonSkill(index), show));
	}

	/// <summary>
	/// Uses the skill on the current target (the targeted enemy, else the selected cell). A skill
	/// that can't be used says why over its owner; one that the tutorial blocks tells the tutorial.
	/// </summary>
	static void UseSkill(IgSkill skill)
	{
		if (skill == null || IsActionsBlocked())
			return;

		IgCombat combat = IgSingletonMonoBehaviour<IgCombat>.i;
		if (combat.TryUseSkill(skill, combat.targetEnemy, combat.targetCell))
			return;

		IgCombat.CantUseSkill reason = combat.CanUseSkill(skill, combat.targetEnemy, combat.targetCell);
		if ((reason & IgCombat.CantUseSkill.Blocked) != 0)
			TryBlocked();
		else
			IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitBalloon(skill.owner, IgCombatUI.CantUseSkillTooltip(reason, skill));
	}

	static void ShowSkillInfo(IgUnitActionButton button, IgSkill skill, bool show)
	{
		if (!IgSingletonMonoBehaviour<IgUnitInfoLong>.isInstantiated || !IgGuideDialog.IsSkillInfoAvailable())
			return;

		if (!show)
			IgSingletonMonoBehaviour<IgUnitInfoLong>.i.StandartHide();
		else if (skill != null)
			IgSingletonMonoBehaviour<IgUnitInfoLong>.i.StandartShow(button.transform.position, skill, true);
	}

	static IgUnit ButtonUnit(bool ally)
	{
		if (!IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
			return null;
		return ally ? IgSingletonMonoBehaviour<IgCombat>.i.activeAlly : IgSingletonMonoBehaviour<IgCombat>.i.targetEnemy;
	}

	static void OnUnitTap(bool ally)
	{
		IgUnit unit = ButtonUnit(ally);
		if (unit == null || IsActionsBlocked())
			return;

		if (ally ? IgTutorialHacks.blockAllyUnitTapButton : IgTutorialHacks.blockEnemyUnitTapButton)
			TryBlocked();
		else
			IgSingletonMonoBehaviour<IgCombatUI>.i.FocusOnUnit(unit, true);
	}

	static void OnUnitDoubleTap(bool ally)
	{
		IgUnit unit = ButtonUnit(ally);
		if (unit == null || !IgSingletonMonoBehaviour<IgUnitInfoScene>.isInstantiated || !IgSingletonMonoBehaviour<IgGame>.i.CanShowUnitInfo())
			return;

		if (ally ? IgTutorialHacks.blockAllyUnitDoubleTapButton : IgTutorialHacks.blockEnemyUnitDoubleTapButton)
			TryBlocked();
		else
			IgSingletonMonoBehaviour<IgUnitInfoScene>.i.ShowInfo(unit);
	}

	static void TryBlocked()
	{
		if (IgTutorialHacks.OnTryBlocked != null)
			IgTutorialHacks.OnTryBlocked();
	}

	/// <summary>
	/// Actions wait while the battle is busy: out of combat, paused, on the side of the AI, or while
	/// units, the camera or the combat still work.
	/// </summary>
	public static bool IsActionsBlocked()
	{
		if (!IgSingletonMonoBehaviour<IgGame>.isInstantiated || !IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
			return true;

		IgGame game = IgSingletonMonoBehaviour<IgGame>.i;
		if (game.gameState != IgGameState.COMBAT || game.isPaused)
			return true;

		IgCombat combat = IgSingletonMonoBehaviour<IgCombat>.i;
		if (!combat.IsControledByPlayer(combat.side))
			return true;

		return !game.IsIdle(false, true);
	}

	public IgSkill GetLeftButtonSkill(int index)
	{
		return index >= 0 && index < leftSkills.Length ? leftSkills[index] : null;
	}

	public IgSkill GetRightButtonSkill(int index)
	{
		return index >= 0 && index < rightSkills.Length ? rightSkills[index] : null;
	}

	public void Show(bool show)
	{
		if (panel == null || show == panelIn)
			return;

		panelIn = show;
		if (show)
			panel.BringIn();
		else
			panel.Dismiss();
	}

	/// <summary>
	/// Puts the active ally's skills on the buttons and shows the unit buttons of the present
	/// units.
	/// </summary>
	public void UpdateActions()
	{
		IgUnit ally = null;
		IgUnit enemy = null;
		if (IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
		{
			ally = IgSingletonMonoBehaviour<IgCombat>.i.activeAlly;
			enemy = IgSingletonMonoBehaviour<IgCombat>.i.targetEnemy;
		}

		var left = new List<IgSkill>();
		var right = new List<IgSkill>();
		if (ally != null && ally.parms != null)
		{
			foreach (IgSkill s in ally.parms.skills)
			{
				if (s == null)
					continue;

				switch (s.type)
				{
					case IgSkill.Type.SecondaryB:
						left.Add(s);
						break;
					case IgSkill.Type.Primary:
					case IgSkill.Type.SecondaryA:
					case IgSkill.Type.Other:
						right.Add(s);
						break;
				}
			}
		}

		leftSkills = left.ToArray();
		rightSkills = right.ToArray();

		ShowButtons(leftSkillButtons, leftSkills.Length);
		ShowButtons(rightSkillButtons, rightSkills.Length);

		if (allyButton != null)
			allyButton.Show(ally != null);
		if (enemyButton != null)
			enemyButton.Show(enemy != null);
	}

	static void ShowButtons(IgUnitActionButton[] buttons, int count)
	{
		if (buttons == null)
			return;

		for (int i = 0; i < buttons.Length; ++i)
		{
			if (buttons[i] != null)
				buttons[i].Show(i < count);
		}
	}
}

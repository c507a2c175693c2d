/*
 * Manages a single player tooltip and a list of per-unit enemy tooltips, each instantiated from
 * the prefab and parented under this object. Awake creates the player tooltip, so ShowPlayer and
 * Hide need Awake to have run successfully first. ShowEnemy reuses the tooltip whose owner is the
 * given unit, or otherwise creates a new one. GetEnemies collects the owners of the tooltips that
 * are still alive.
 */
using UnityEngine;

using System.Collections.Generic;


public class IgTooltipManager : IgSingletonMonoBehaviour<IgTooltipManager>
{
	[SerializeField]
	GameObject			tooltipPrefab;

	IgTooltip			playerTooltip;

	readonly List<IgTooltip>	enemyTooltips = new List<IgTooltip>();


	public override bool Awake()
	{
		if (!base.Awake())
			return false;

		playerTooltip = Create();

		return true;
	}

	IgTooltip Create()
	{
		var o = Instantiate( tooltipPrefab ) as GameObject;
		if (o == null)
			return null;

		o.transform.parent = transform;
		return o.GetComponent<IgTooltip>();
	}

	public void ShowPlayer( IgTooltip.AnchorFn anchor, IgLocString strId )
	{
		if (IgTutorialHacks.blockToolTips)
			return;

		playerTooltip.Show( anchor, strId, false, null );
	}

	public void ShowEnemy( IgTooltip.AnchorFn anchor, IgLocString strId, IgUnit unit )
	{
		if (IgTutorialHacks.blockToolTips)
			return;

		//	remove any destroyed tooltips
		enemyTooltips.RemoveAll( (i) => i == null );

		//	trying to show existing tooltip
		if (unit != null)
		{
			foreach (var i in enemyTooltips)
			{
				if (i != null && i.GetOwner() == unit)
				{
					i.Show( anchor, strId, true, unit );
					return;
				}
			}
		}
	
		//	show new tooltip
		IgTooltip t = Create();
		// A null unit never matches an existing tooltip, so each call with a null unit adds
		// another tooltip.
		enemyTooltips.Add( t );
		t.Show( anchor, strId, true, unit );
	}

	public void Hide()
	{
		playerTooltip.Hide();

		foreach (var i in enemyTooltips)
		{
			if (i != null)
				i.Hide();
		}
	}

	public IgUnit[] GetEnemies()
	{
		var result = new IgUnit[0];

		foreach (var i in enemyTooltips)
		{
			if (i != null && i.GetOwner() != null)
				IgUtils.ArrayAppend( ref result, i.GetOwner() );
		}

		return result;
	}
}

using UnityEngine;

/// <summary>
/// The rank badge of a unit the player owns: the unit's level, written on the badge's text and, when
/// the badge has icons named rank_0, rank_1 ..., the icon of that level. Other units show no badge.
/// </summary>
public class IgUnitRankPrefab : MonoBehaviour
{
	public SpriteText rankText;

	/// <summary>
	/// The badge is shown.
	/// </summary>
	public bool IsShow { get; private set; }

	public int rank { get; private set; }

	public void SetRank(IgUnit unit)
	{
		if (unit == null || unit.parms == null || !IgDatabase.IsUnitAlly(unit.statId) || !IgSingletonClassic<IgPlayerProfile>.i.UnitWasBuy(unit.statId))
		{
			Hide();
			return;
		}

		rank = unit.parms.level;
		IsShow = true;
		gameObject.SetActiveRecursivelySafe(true);
		if (rankText != null)
			rankText.Text = rank.ToString();
		for (int i = 0; i < transform.childCount; ++i)
		{
			GameObject child = transform.GetChild(i).gameObject;
			if (child.name.StartsWith("rank_"))
				child.SetActiveRecursivelySafe(child.name == "rank_" + rank);
		}
	}

	public void Hide()
	{
		IsShow = false;
		gameObject.SetActiveRecursivelySafe(false);
	}
}

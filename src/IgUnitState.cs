/// <summary>
/// Keeps a unit's saved health, AP and armor behind setters. Each setter ignores an unchanged
/// value, writes inside an IgUnit.AnticheatUnitHashChecker scope for the given unit, then calls
/// unit.Modified.
/// </summary>
[SaveGameSerialize]
public struct IgUnitState
{
	[Serialize]
	private int	health;
	[Serialize]
	private int	ap;
	[Serialize]
	private int	armor;

	public int	healthChange;
	public int	apChange;
	public int	apChangeCurrent;
	public int	moveCostChange;
	public int	rangeChanged;
	public bool	sideChanged;
	
	
	public int GetHealth()
	{
		return this.health;
	}

	/// <summary>
	/// As this is a struct, calling a setter on a copy changes only that copy.
	/// </summary>
	public void	SetHealth(int v, IgUnit unit)
	{
		// An equal value returns early, so Modified is not called.
		if (this.health == v) {
			return;
		}

		using (new IgUnit.AnticheatUnitHashChecker(unit)) {
			this.health = v;
		}

		unit.Modified();
	}

	
	public int GetAP()
	{
		return this.ap;
	}
	
	public void	SetAP(int v, IgUnit unit)
	{
		if (this.ap == v) {
			return;
		}

		using (new IgUnit.AnticheatUnitHashChecker(unit)) {
			this.ap = v;
		}

		unit.Modified();
	}


	public int GetArmor()
	{
		return this.armor;
	}
	
	public void	SetArmor(int v, IgUnit unit)
	{
		if (this.armor == v) {
			return;
		}

		using (new IgUnit.AnticheatUnitHashChecker(unit)) {
			this.armor = v;
		}

		unit.Modified();
	}
}

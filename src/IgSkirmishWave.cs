/// <summary>
/// Tracks one skirmish wave: its number and a separate turn counter for each side, with GetTurn
/// reading the counter of whichever side last advanced.
/// </summary>
[SaveGameSerialize]
public class IgSkirmishWave
{
	[Serialize] private int number;

	[Serialize] private int turn1;
	[Serialize] private int turn2;
	[Serialize] private IgUnit.Side side;

	public IgSkirmishWave ()
	{
	}

	public IgSkirmishWave ( int currentNumber )
	{
		this.number = currentNumber;
	}

	public void SetNumber ( int number_ )
	{
		this.number = number_;
	}

	/// <summary>
	/// Any side other than Team1 counts on turn2; for example, Team1 then Team2 gives turn1=1,
	/// turn2=1 and side Team2.
	/// </summary>
	public void IncreaseTurn ( IgUnit.Side currentSide ) {
		if ( currentSide == IgUnit.Side.Team1 ) {
			this.turn1++;
		} else {
			this.turn2++;
		}
		side = currentSide;
	}

	public int GetTurn ()
	{
		if ( side == IgUnit.Side.Team1 ) {
			return this.turn1;
		} else {
			return this.turn2;
		}
	}

	public IgUnit.Side GetSide ()
	{
		return side;
	}

	public int GetNumber ()
	{
		return number;
	}
}

/*
 * AI action lifecycle: AiActionState lists progress and end states, and an IAiAction is started by
 * Execute, advanced by Update, stopped by Interrupt and exposes its IUnit.
 */
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai
{
	public enum AiActionState
	{
		NotStarted				=	0,
		InProgress				=	1,
		SuccessfullyCompleted	=	2,
		NoMoreAp				=	3,
		UnitKilled				=	4,
		Interrupted				=	5,
	}

	[SaveGameSerializeInterface]
	public interface IAiAction
	{
		AiActionState	State		{ get; }
		bool			Grouped		{ set; }
		bool			Finished	{ get; }
		IUnit			Unit		{ get; }

		void Execute ();
		void Update ();
		void Interrupt ();
		void DrawGizmos ();

		bool IsAvaliableAction { get; }
	}
}

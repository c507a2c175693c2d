/// <summary>
/// Reasons recorded for spending currency, from unit upgrades and purchases to energy and mission
/// buys; None is 0.
/// </summary>
public enum IgReasonForSpending
{
	None				=	0,
	UpgradeUnit			=	1,
	UncapUnit			=	2,
	PurchaseItem		=	3,
	PurchaseAmmunition	=	4,
	PurchaseUnit		=	5,
	TransferItem		=	6,
	OpenChest			=	7,
	RessurectUnit		=	8,
	BuyMissionPack		=	9,
	UnlockMissionPack	=	10,
	Exchange			=	11,
	ConvertItems		=	12,
	BuyEnergy			=	13,
	ChallengesChange	=	14,
	BuyMission			=	15,
}

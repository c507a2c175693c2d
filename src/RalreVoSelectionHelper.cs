/// <summary>
/// Turns the pointer events of a control into the desktop selection: the pointer coming over the
/// control selects it, the pointer leaving it takes the selection away.
/// </summary>
public static class RalreVoSelectionHelper
{
	public static void SetWindowsSelectionImpl(RalreVoSelection.SelectionerInfo info, RalreVoSelection.SelectionType type,
		RalreVoSelection.SelectionInversion inversion, ref POINTER_INFO ptr)
	{
		if (info == null || type == RalreVoSelection.SelectionType.NONE || !RalreVoSelection.isAvailable)
			return;

		switch (ptr.evt)
		{
		case POINTER_INFO.INPUT_EVENT.MOVE:
			RalreVoSelection.i.ShowSelectionImpl(info, type, inversion);
			break;
		case POINTER_INFO.INPUT_EVENT.MOVE_OFF:
		case POINTER_INFO.INPUT_EVENT.RELEASE_OFF:
			RalreVoSelection.i.HideSelectionImpl(info);
			break;
		}
	}
}

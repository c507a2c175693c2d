/*
 * Cycles through a set of panels while shown, showing each for four seconds. Update dismisses the
 * current panel and subscribes AfterDismiss, which brings in the next, wrapping around, so with
 * three panels the order is 0, 1, 2, 0. AfterBringIn dismisses a panel that finishes arriving
 * after StandartHide.
 */
using UnityEngine;

public class IgMoneyShopArt : MonoBehaviour
{
	const float timeDeltaChange = 4;
	
	public UIPanel[] panel;
	
	bool wasStarted = false;
	/// <summary>
	/// True between StandartShow and StandartHide; it gates the timer and the panel changes.
	/// </summary>
	bool isShow = false;
	int numberPanel = 0;
	float timeLastChange = 0;
	/// <summary>
	/// Set once a panel has finished arriving, so StandartHide only dismisses a panel that is up.
	/// </summary>
	bool isShowPanel = false;
	
	public void Start()
	{
		if(wasStarted) return;
		wasStarted = true;
		
		isShow = false;
		isShowPanel = false;
		
		for(int i=0; i<panel.Length; i++) {
			panel[i].DismissImmediate();
		}
	}
	
	public void StandartShow()
	{
		Start();
		
		isShow = true;
		isShowPanel = false;
		
		numberPanel = 0;
		timeLastChange = Time.time;
		panel[0].onBringIn += AfterBringIn;
		panel[0].BringIn();
	}
	
	private void Update()
	{
		if(isShow && (timeLastChange+timeDeltaChange)<=Time.time) {
			timeLastChange = Time.time;
			
			int oldIndex = numberPanel;
			numberPanel = (numberPanel+1<panel.Length ? numberPanel+1 : 0);
			
			panel[numberPanel].onBringIn += AfterBringIn;
			panel[oldIndex].onDismissed += AfterDismiss;
			panel[oldIndex].Dismiss();
		}
	}
	
	public void StandartHide()
	{
		isShow = false;
		if(isShowPanel) {
			panel[numberPanel].Dismiss();
		}
	}
	
	private void AfterDismiss()
	{
		if(isShow) {
			panel[numberPanel].BringIn();
		}
	}
	
	private void AfterBringIn()
	{
		isShowPanel = true;
		
		if(!isShow) {
			panel[numberPanel].Dismiss();
		}
	}
}

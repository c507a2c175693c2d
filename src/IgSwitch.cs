/*
 * Shows a toggle button over a switch while units stand on its trigger and flips the switch state
 * when the button is pressed. Entering shows the button only when trigger.stateBefore is false,
 * leaving hides it after 0.3 s only when trigger.state is false, and Show cancels a pending hide
 * so a quick exit and re-entry keeps it up. Update pushes visibility and state to the button each
 * frame; a press is refused while the static locker, disableSwitchToggle or disableFunction
 * forbids it, and otherwise toggles state and fires a Switch game event.
 */
using UnityEngine;
using System;

[RequireComponent(typeof(IgCellTrigger))]
[RequireComponent(typeof(StoreInformation))]
[SaveGameSerialize]
public class IgSwitch : MonoBehaviour
{
    [DoNotSerialize]
    public GameObject uiPrefab;
    [DoNotSerialize]
    public GameObject locator;
    [DoNotSerialize]
    public IgCellTrigger trigger;
	[Serialize]
	public bool state;
    [Serialize]
    public bool disableSwitchToggle = false;
	[Serialize]
	private bool visibleState;

    [DoNotSerialize]
    private IgSwitchButton uiButton;

    [DoNotSerialize]
    public static IgLocker disableSwitches = new IgLocker();

    [DoNotSerialize]
    public Func<bool> disableFunction;

	[DoNotSerialize]
	private bool temporaryVisible = false;

	public void TemporaryShow(bool s)
	{
		temporaryVisible = s;
    }

	public void Show()
	{
		CancelInvoke("HideImpl");
		visibleState = true;
	}

	private void HideImpl()
	{
		visibleState = false;
	}

	public void Hide(bool immediately = false)
	{
		if (immediately)
		{
			HideImpl();
		}
		else
		{
			Invoke("HideImpl", 0.3f); 
		}
	}

    public IgUnit GetOperator()
    {
        // The first unit on the trigger counts as the operator; null when none stands there.
        return trigger.units.Length > 0 ? trigger.units[0] : null;
    }

	void Awake()
	{
		trigger = GetComponentInChildren<IgCellTrigger>();
		trigger.onEnter += OnEnter;
		trigger.onExit += OnExit;
	}
    void Start()
    {
		StoreInformation.CheckSerializationEnabled(this);

        if (uiButton == null)
            uiButton = new IgSwitchButton(uiPrefab, OnToggle);
    }
    void OnEnter(IgUnit unit)
	{
		if (!trigger.stateBefore)
			Show();
	}

	void OnExit(IgUnit unit)
	{
		if (!trigger.state)
			Hide();
	}

	void Update()
	{  
        if (uiButton != null)
            uiButton.Update(locator, visibleState, temporaryVisible, state);
    }
    void OnToggle()
	{
		// disableSwitches is static, so locking it blocks every switch at once.
		if (!disableSwitches && !disableSwitchToggle)
        {
            if (disableFunction == null || !disableFunction())
            {
                state = !state;
                if (uiButton != null)
                    uiButton.SwitchState(state);

                IgGameEvent.Fire(new IgGameEvent.Switch { swtch = this });
            }
        }
	}
}

/*
 * Shows the energy panel: car icons for the energy units, a countdown to the next unit and a
 * button that opens the purchase list. Energy events only set needUpdateInfo, and LateUpdate does
 * the actual refresh while the panel is shown, postponing it while the list's gasoline effect
 * plays. OnStartMission is the gate that callers use before launching a mission. It spends energy
 * through IgEnergyManager or, when the tank is empty, remembers the mission and opens the purchase
 * list.
 */
using UnityEngine;

public class IgEnergyPanel : IgSingletonMonoBehaviour<IgEnergyPanel>
{
    public UIPanel panel;

    [HideInInspector]
    public IgDatabase.Mission storedMission;

    [SerializeField]
    private GameObject car_placement_start; // For scale calculate only
    [SerializeField]
    private GameObject car_placement_end; // For scale calculate only
    [SerializeField]
    private GameObject car_prefab;

    /// <summary>
    /// The icon array is rebuilt by ResizeCarsElements, which takes it by ref so it may be
    /// replaced.
    /// </summary>
    private IgAutoSetupIcon[] cars = null;

    [SerializeField]
    private SpriteText timer;
    [SerializeField]
    private RalreVoInputHelper button;

    [SerializeField]
    private GameObject list_placement;
    [SerializeField]
    private GameObject list_prefab;

    private IgEnergyList list;

    /// <summary>
    /// Guards Start, so Show can run it early and Unity's own later call does nothing.
    /// </summary>
    private bool wasStarted = false;
    private bool needUpdateInfo = false;

    #region Public Methods

    public bool IsShow { get; private set; }
    private void Start()
    {
        if (wasStarted)
            return;
        wasStarted = true;

        RalreVoManager.SetStatePanel(panel, false, true);

        IsShow = false;

        button.Clicked += OnButtonClick;

        IgEnergyList.ResizeCarsElements(ref cars, panel, car_prefab, car_placement_start, car_placement_end);

        IgGameEvent.AddHandler(OnGameEvent);

        needUpdateInfo = true;

        // The purchase list is created only when IgEnergyList reports it available, so every use
        // of list checks for null.
        if (IgEnergyList.IsAvailable)
        {
            GameObject pan = Radical.AddChild(list_placement, list_prefab.transform);
            list = RalreVoManager.GetComponent<IgEnergyList>(pan);
        }
    }
    public override void OnDestroy()
    {
        // Unregisters so events no longer reach a destroyed panel.
        IgGameEvent.RmHandler(OnGameEvent);
        base.OnDestroy();
    }

    private void OnGameEvent(IgGameEvent e)
    {
        var _e = e as IgGameEvent.EnergyEvent;
        // Other game events are ignored.
        if (_e == null) return;

        needUpdateInfo = true;
    }
    void LateUpdate()
    {
        if (!IsShow) return;

        //  timer
        if (IgSingletonClassic<IgEnergyManager>.i.IsRecovering)
        {
            int dt = Mathf.RoundToInt(IgSingletonClassic<IgEnergyManager>.i.RecoveryTime);
            // Shows rounded seconds as minutes and two-digit seconds; for example, 125 becomes
            // 2:05.
            timer.Text = string.Format("{0}:{1:D2}", dt/60, dt%60);
        }

        if (!needUpdateInfo || list == null)
            return;

        needUpdateInfo = false;
        // While the effect plays, the flag is set again so the update is retried on the next
        // frame.
        if (!list.GasolineEffectPlaying)
            IgEnergyList.UpdateCars(cars, timer, list.sound_car, panel);
        else
            needUpdateInfo = true;

        //  button enabled
        button.block = IgSingletonClassic<IgEnergyManager>.i.GetCurrentEnergy() >= IgSingletonClassic<IgEnergyManager>.i.GetMaxEnergy();
    }

    public bool IsShowBuy { get { return list != null && list.IsShow; } }
    private void OnButtonClick()
    {
        if (!IsShow || list == null)
            return;

        list.Show();
    }
    public void Show()
    {
        // Show may run before Unity calls Start, so initialisation is forced here.
        if (!wasStarted)
            Start();

        if (IsShow) return;
        IsShow = true;

        IgEnergyList.ResizeCarsElements(ref cars, panel, car_prefab, car_placement_start, car_placement_end);

        RalreVoManager.SetStatePanel(panel, true, false);

        // Refreshes right away instead of waiting for LateUpdate; the car sound is null when there
        // is no list.
        IgEnergyList.UpdateCars(cars, timer, list != null ? list.sound_car : null, panel);

        storedMission = null;
    }
    public void Hide()
    {
        if (!IsShow) return;
        IsShow = false;

        RalreVoManager.SetStatePanel(panel, false, false);

        if (list != null && list.IsShow)
            list.Hide();

        storedMission = null;
    }

    public bool OnStartMission(IgDatabase.Mission mission)
    {
        // A hidden panel does not gate the mission and spends nothing.
        if (!IsShow)
            return true;

        if (UseOnMission(mission))
            return true;
        else
        {
            // The mission is kept while the purchase list is open; Show and Hide clear it.
            storedMission = mission;
            OnButtonClick();
            return false;
        }
    }
    private bool UseOnMission(IgDatabase.Mission mission)
    {
        // Missions without the energy flag cost nothing.
        if (mission == null || !mission.energy)
            return true; // This mission is not following

        if (IgSingletonClassic<IgEnergyManager>.i.GetCurrentEnergy() == 0)
            return false; // To buy mission is impossible

        IgSingletonClassic<IgEnergyManager>.i.SpentEnergyToMission(mission == null ? string.Empty : mission.ident);

        // Statistics are sent only when this spend emptied the tank.
        if (IgSingletonClassic<IgEnergyManager>.i.GetCurrentEnergy() == 0)
            IgStatistics.EnergyEvent(false, mission);

        return true;
    }

    #endregion
}

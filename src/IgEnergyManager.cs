/*
 * Keeps the player's energy count, refilling it one unit per recovery period and catching up on
 * time that passed while the app was closed or in the background. A pulse callback counts the
 * in-memory timer down. When the timer runs out, OnEnergyTimer grants one unit and CheckTimer
 * starts the next countdown. Focus, resume and quit all go through UpdateAndSave, which rebuilds
 * the count and timer from the profile's sync time. The profile holds the count and the remaining
 * seconds, written only through SaveEnergyToProfile, and changes to the count fire an EnergyEvent
 * for listeners.
 */
using UnityEngine;
using System;

public class IgEnergyManager : IgSingletonClassic<IgEnergyManager>
{
    /// <summary>
    /// Seconds left until the next unit; it means something only while timered is true.
    /// </summary>
    private float timer = 0;
    private bool timered = false;

    public IgEnergyManager()
    {
        // These subscriptions are made once in the constructor. Coming back into focus or
        // unpausing re-syncs from wall-clock time, so time spent in the background is credited.
        IgApp.i.AddPulse(Pulse, 0.25f);

        IgApp.i.onFocus += (f) => { if (f) UpdateAndSave(); };
        IgApp.i.onPause += (p) => { if (!p) UpdateAndSave(); };
        IgApp.i.onQuit += UpdateAndSave;
        // Initial catch-up, so energy earned while the app was closed is applied at startup.
        UpdateAndSave();
    }

    #region IgSingletonClassic
    /// <summary>
    /// Hides the base member with new; the manager always reports itself as available.
    /// </summary>
    public static new bool isAvailable { get { return true; } }
    #endregion

    #region Public Methods

    public bool IsRecovering { get { return timered; } }
    public float RecoveryTime { get { return timer; } }

    /// <summary>
    /// The countdown moves only while a recovery is in progress, and it fires once the timer drops
    /// to about zero.
    /// </summary>
    private void Pulse(float dt)
    {
        if (!timered) return;

        timer -= dt;
        if (timer > float.Epsilon) return;

        OnEnergyTimer();
    }
    private void OnEnergyTimer()
    {
        // The timer is cleared first so that CheckTimer below gets past its timered guard and can
        // start the next period.
        timer = 0;
        timered = false;

        //  energy window check
        int max = GetMaxEnergy();  
        int current = GetCurrentEnergy();

        if (max <= current) return;

        SaveEnergyToProfile(current + 1);
        IgGameEvent.Fire(new IgGameEvent.EnergyEvent() { count_new = current + 1, count_old = current });

        CheckTimer();
    }

    private void CheckTimer()
    {
        // A running countdown is left untouched, so spending energy in the middle of a period does
        // not restart it.
        if (timered) return;

        //  energy window check
        int max = GetMaxEnergy();
        int current = GetCurrentEnergy();

        if (max <= current) return;

        int seconds = IgSingletonClassic<IgPlayerProfile>.i.EnergyRecoveryTime();

        // A negative recovery time turns regeneration off; zero means an instant refill.
        if (seconds < 0) return;
        if (seconds == 0)
        {
            SaveEnergyToProfile(max);
            IgGameEvent.Fire(new IgGameEvent.EnergyEvent() { count_new = max, count_old = current });
            return;
        }

        timered = true;
        timer = seconds;
    }

    private void UpdateAndSave()
    {
        // The in-memory timer is dropped and rebuilt from the profile, so the values saved by the
        // last SaveEnergyToProfile decide the result.
        timer = 0;
        timered = false;

        //  energy window check
        int max = GetMaxEnergy();
        int current = GetCurrentEnergy();

        if (max <= current) return;

        var sync = IgSingletonClassic<IgPlayerProfile>.i.GetEnergySyncTime();
        var now = DateTimeOffset.Now;

        // A sync time in the future gives no catch-up; only a fresh countdown is started.
        if (IgUtils.CompareTimeOffset(now, sync) < 0)
        {
            //  there is some mistake
            CheckTimer();
            return;
        }

        //  recovery
        if (IgUtils.CompareTimeOffset(now, sync.AddDays(1)) >= 0)
        {
            SaveEnergyToProfile(max);
            IgGameEvent.Fire(new IgGameEvent.EnergyEvent() { count_new = max, count_old = current, mid = string.Empty });
            return;
        }

        // seconds is the remaining countdown stored in the profile; time, read below, is one full
        // period.
        int seconds = IgSingletonClassic<IgPlayerProfile>.i.GetCurrentEnergySeconds();
        var sec = (now - sync).TotalSeconds;
        int dt = (int)sec;

        if (dt < 0)
            dt = 0;

        int time = IgSingletonClassic<IgPlayerProfile>.i.EnergyRecoveryTime();

        if (time <= 0) return; // Critical error
        
        // The first unit costs the saved remainder and each further unit costs a full period.
        // Example: seconds 100, time 300, dt 750 gives bonus 1 + 650/300 = 3.
        int bonus = (dt > seconds) ? (1 + (dt - seconds) / time) : 0;
        int last = current;
        if (bonus > 0)
        {
            int energy = Mathf.Min(max, bonus + current);
            // This save runs while the timer is cleared, so it stores a full period until the save
            // below overwrites it.
            SaveEnergyToProfile(energy);

            if (bonus + current >= max)
            {
                IgGameEvent.Fire(new IgGameEvent.EnergyEvent() { count_new = energy, count_old = current, mid = string.Empty });
                return;
            }

            current += bonus;
        }

        // Timer state is set before the save below, so the profile stores the new remaining time
        // rather than a full period.
        timered = true;
        // Continuing the example: 300 - 650 % 300 = 250 seconds left. With no bonus, seconds 100
        // and dt 40 leave 60. A result of zero or less restarts a full period.
        int currTimer = bonus == 0 ? (seconds - dt) : (time - ((dt - seconds) % time));
        if (currTimer <= 0) currTimer = time;
        timer = currTimer;

        SaveEnergyToProfile(current);

        if (current != last)
            IgGameEvent.Fire(new IgGameEvent.EnergyEvent() { count_new = current, count_old = last, mid = string.Empty });
    }

    public void RestoreMaxEnergy()
    {
        //  timers & save
        timered = false;
        // The countdown is stopped before saving, so the profile records a full period.
        timer = 0;

        int current = GetCurrentEnergy();
        int max = GetMaxEnergy();

        SaveEnergyToProfile(max);

        IgGameEvent.Fire(new IgGameEvent.EnergyEvent() { byUser = true, count_new = max, count_old = current, mid = string.Empty });
    }

    public void AddEnergy(int count)
    {
        int current = GetCurrentEnergy();
        int max = GetMaxEnergy();
        if (current + count >= max)
        {
            RestoreMaxEnergy();
        }
        else
        {
            SaveEnergyToProfile(current + count);
            IgGameEvent.Fire(new IgGameEvent.EnergyEvent() { byUser = true, count_new = current + count, count_old = current, mid = string.Empty });
            // Rebuilds the timer from the values just saved, which carry the running countdown's
            // remaining seconds.
            UpdateAndSave();
        }
    }

    #endregion

    #region Private Methods

    /// <param name="count">(Convert to -1) for maximum</param>
    private void SaveEnergyToProfile(int count)
    {
        // A full tank is stored as -1, which GetCurrentEnergy maps back to whatever the maximum
        // currently is.
        if (count >= GetMaxEnergy()) count = -1;

        int time = Mathf.RoundToInt(timer);
        // With no countdown running, the full recovery time is stored, so the next catch-up counts
        // a whole period for the first unit.
        if (time <= 0 || !IsRecovering) time = IgSingletonClassic<IgPlayerProfile>.i.EnergyRecoveryTime(); // Error
        IgSingletonClassic<IgPlayerProfile>.i.SetCurrentEnergy(count, time);
    }

    /// <returns>Filer if enerfy empty</returns>
    public bool SpentEnergyToMission(string _mid)
    {
        int current = GetCurrentEnergy();

        // Returns false without any change when the tank is empty; callers must check the result.
        if (current == 0) return false;   // ERROR: Not available energy

        SaveEnergyToProfile(current - 1);
        IgGameEvent.Fire(new IgGameEvent.EnergyEvent() { count_new = current - 1, count_old = current, byUser = true, mid = _mid });

        // Starts a countdown if spending took the tank below max and none is running.
        CheckTimer();

        return true;
    }
    /// <returns>Filer if enerfy empty</returns>
    public bool SpentEnergyToMissionRestart(string _mid)
    {
        return SpentEnergyToMission(_mid);
    }
    public int GetMaxEnergy()
    {
        return IgSingletonClassic<IgDatabase>.i.GetGeneralVariables().energy_max_count;
    }
    public IgCurrencyConverter.Price GetEnergyRecoveryPrice()
    {
        return IgCurrencyConverter.GetEnergyPrice();
    }
    public int GetCurrentEnergy()
    {
        int count = IgSingletonClassic<IgPlayerProfile>.i.GetCurrentEnergy();
        // A negative count is the stored marker for a full tank.
        if (count < 0) return GetMaxEnergy(); // MaxInvetory
        return count;
    }

    #endregion
}

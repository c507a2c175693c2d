/*
 * Reuses the whole MEX_Mission_5 flow and adds special spawns at init. It replaces every dialog
 * step with a random dialog set, whatever CheckRandomDialogRegim returns.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mission_P12 : MEX_Mission_5
{
    [Serialize] public IgSpecialMissioncript.SpecialSpawn[] spawns;

    public override IEnumerator OnMissionInit()
    {
        // The base init runs first, and the special spawns are created after it.
        yield return base.OnMissionInit();
        yield return IgSpecialMissioncript.OnMissionInitImpl(spawns);
    }

    #region Dialogs

    /// <summary>
    /// Keeps the base order: a dialog, then the camera turns to the boss, a short wait, and a
    /// second dialog.
    /// </summary>
    protected override IEnumerator DialogStart()
    {
        yield return RandomSkipableDialog("mex_p12_dialog1");
        yield return Camera((new IgCameraLookAt(desperado, 1f)) & (new IgCameraZoom(0.8f,1f)));
        yield return Wait(0.5f);
        yield return RandomSkipableDialog("mex_p12_dialog2");
    }

    protected override IEnumerator DialogDummies()
    {
        yield return RandomSkipableDialog("mex_p12_dialog3");
    }

    protected override IEnumerator DialogDummiesDead()
    {
        yield return SkipableDialogWithArt("Desperado01", RandomDialogPhrases("mex_p12_dialog4"));
    }

    protected override IEnumerator DialogCharacterDie()
    {
        yield return RandomSkipableDialog("mex_p12_dialog5");
    }

    protected override IEnumerator DialogArmorLoss()
    {
        yield return RandomSkipableDialog("mex_p12_dialog6");
    }

    protected override IEnumerator DialogFinal()
    {
        yield return RandomSkipableDialog("mex_p12_dialog7");
        yield return Wait(1f);
        yield return RandomSkipableDialogWithArt("mex_p12_dialog8", "Desperado02var");
    }

    #endregion
}

/*
 * Shows a turn notification panel and, once allied units have had no action points for a set
 * delay, prompts the player to end the turn with an extra tutorial prefab. The visible flag is
 * kept apart from rendering, so Disable and Enable can hide and restore the panel without losing
 * it. A tap hides the panel and, if it was the end-turn prompt, starts waiting again.
 */
using UnityEngine;
using System.Collections;

public class IgNextTurnNotificationUI : MonoBehaviour
{
    public UIPanel panel;
    public Sprite background;
    public SpriteText text;

    [LocalizationField("NextTurnNotificationText")]
    public IgLocalized textLocalized;

    public IgInvisibleControl control;
    /// <summary>
    /// Counted in one-second waits while the loop runs with delayLeft at 0 or above, so 300 gives
    /// about 301 seconds.
    /// </summary>
    public float endTurnNotificationDelay = 300;

    #region IGameComponent

    private void Start()
    {
        control.AddInputDelegate(OnInput);
        HidePanel();
    }

    #endregion

    #region Show Hide

    private readonly IgLocker disabled = new IgLocker();
    
    public void Disable(object disabler)
    {
        disabled.Lock(disabler);
        // The panel is hidden at once, but visible stays set so Enable can bring it back.
        if(visible && disabled)
        {
            panel.DismissImmediate();
            HidePanel();
        } 
    }
    
    public void Enable(object disabler)
    {
        disabled.Unlock(disabler);
        if(visible && !disabled) 
        {   
            ShowPanel();
            panel.BringInImmediate();
        } 
    }

    public void ShowNextTurnNotification([LocalizationTag("NextTurnNotificationText")] IgLocalizationTag msg)
    {
        if (IgGame.isTutorialMode)
        {
            return;
        }

        textLocalized.Localize(msg);

        // Правим габариты фона.
        var bgPosition = background.transform.localPosition;
        // Shifts the background by the part of the text's maximum width that the rendered text
        // leaves unused.
        bgPosition.x = text.transform.localPosition.x + text.maxWidth - TextWidth();
        background.transform.localPosition = bgPosition;

        StopWaitForEndTurnNotification();

        if (!visible && !disabled)
        {
            // Removes a HidePanel handler left by an earlier Hide, so a pending dismissal cannot
            // hide the panel just shown.
            panel.onDismissed -= HidePanel;
            ShowPanel();
            panel.BringIn();
        }

        visible = true;
        waitingForEndTurn = false;
    }

    public void Hide()
    {
        if (visible && !disabled)
        {
            IgUtils.SafeDestroy(ref additionalPrefab);

            // HidePanel runs only when the dismissal finishes.
            panel.onDismissed += HidePanel;
            panel.Dismiss();
        }

        visible = false;
        waitingForEndTurn = false;
    }

    private void StopWaitForEndTurnNotification()
    {
        // Unity stops a coroutine by name only when it was started by name, as in
        // StartWaitForEndTurnNotification.
        StopCoroutine("WaitForEndTurnNotification");
        IgUtils.SafeDestroy(ref additionalPrefab);
    }
    
    public void StartWaitForEndTurnNotification()
    {
        StopWaitForEndTurnNotification();
        StartCoroutine("WaitForEndTurnNotification");
    }

    IEnumerator WaitForEndTurnNotification()
    {
        while(true)
        {
            // Waits while allies still have action points.
            while(IgCombat.i.AllyHaveActionPoints())
            {
                yield return null;
            }

            float delayLeft = endTurnNotificationDelay;
            // While disabled, the wait continues past the delay. If points come back, the loop
            // ends early and the check below restarts the wait.
            while((delayLeft >= 0 || disabled) && !IgCombat.i.AllyHaveActionPoints())
            {
                yield return new WaitForSeconds(1);
                --delayLeft;
            }

            if(IgCombat.i.AllyHaveActionPoints()) continue;

            // The prompt appears only when the side to act is player-controlled and no tutorial
            // blocks it.
            if(IgCombat.i.IsControledByPlayer(IgCombat.i.side) && 
               !IgGame.isTutorialMode && !IgTutorialHacks.blockNextTurn)
            {
                ShowNextTurnNotification(IgLocTag.MESS_END_YOUR_TURN);
                waitingForEndTurn = true;

                additionalPrefab = CreateAdditionalPrefab("Tutorial_04_2", 
                    IgCombatUI.i.TutorialRight);
            }

            break;
        }
    }
    
    #endregion
    #region Private

    private bool visible = false;
    private bool waitingForEndTurn;
    private GameObject additionalPrefab;

    private void ShowPanel()
    {
        IgUtils.SetRenderableRecursively(panel.gameObject, true);
        if (additionalPrefab != null)
        {
            IgUtils.SetRenderableRecursively(additionalPrefab, true);
        }
    }

    private void HidePanel()
    {
        IgUtils.SetRenderableRecursively(panel.gameObject, false);
        if (additionalPrefab != null)
        {
            IgUtils.SetRenderableRecursively(additionalPrefab, false);
        }
    }

    private float TextWidth()
    {
        // The matrix leaves out the text's scale, so the width is the corner distance after
        // position and rotation only.
        var m = Matrix4x4.TRS(text.transform.position, text.transform.rotation, Vector3.one);
        var tl = m.MultiplyPoint3x4(text.TopLeft);
        var rb = m.MultiplyPoint3x4(text.BottomRight);
        
        return Mathf.Abs(rb.x - tl.x);
    }
    
    private GameObject CreateAdditionalPrefab(string name, GameObject parentObject)
    {
        var animGo = IgUtils.InstantiatePrefab("Prefabs/Tutorial/" + name, name);
        if (animGo == null)
        {
            return null;
        }

        if (parentObject != null)
        {
            Radical.SetParent(animGo, parentObject);
        }
        
        StartCoroutine(AnimationSequence(animGo));

        return animGo;
    }

    IEnumerator AnimationSequence(GameObject go)
    {
        // Plays each animation clip in turn, waiting for the previous one to stop. It stops if the
        // prefab is destroyed.
        foreach(AnimationState state in go.animation)
        {
            while(go != null && go.animation.isPlaying) yield return null;
            if(go == null) break;
            go.animation.Play(state.name);
        }
    }

    private void OnInput(ref POINTER_INFO info)
    {
        switch(info.evt)
        {
            case POINTER_INFO.INPUT_EVENT.TAP:
                // Saved first because Hide clears waitingForEndTurn.
                var wait = waitingForEndTurn;
                Hide();
                if (wait)
                {
                    StartWaitForEndTurnNotification();
                }
                break;
        }
    }

    #endregion
}

/*
 * Bonus pickup that turns to a fixed angle, queues its drop and then idle animations, and on every
 * third tap shows a pickup hint balloon over the active ally.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


public class IgBonusObject : MonoBehaviour {
    /// <summary>
    /// Static, so taps on different bonus objects add to one shared count.
    /// </summary>
    private static int countTapsOnBonus;
    public Animation animation;

    void Start () {
        transform.rotation = Quaternion.AngleAxis(245, Vector3.up);

        if (animation != null) {
            animation.Play("drop", AnimationPlayMode.Queue);
            if (animation["idle"] != null) {
                animation.Play("idle", AnimationPlayMode.Queue);
            }
        }
    }

    public void OnTap() {
        var on_tap = (animation != null) ? animation["on_tap"] : null;
        if (on_tap != null) {
            // Layer 1 with ClampForever holds the tap clip's last frame over lower layers; Stop
            // then Play restarts it from the start.
            on_tap.layer = 1;
            on_tap.wrapMode = WrapMode.ClampForever;

            animation.Stop(on_tap.name);
            animation.Play(on_tap.name);
        }

        countTapsOnBonus++;


        if (countTapsOnBonus >= 3 && IgCombat.i.activeAlly) {
            IgCombatUI.i.ShowUnitBalloon(IgCombat.i.activeAlly, new IgLocString(IgLocTag.TLP_BONUS_PICKUP));
            countTapsOnBonus = 0;
        }
    }
}

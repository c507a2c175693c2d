/*
 * Shows a help description area for a set of topic buttons: each child named bg under buttons
 * selects a topic, and its first IgLocalized tag becomes the title while that tag plus _DESC fills
 * the description list. Text changes are animated by dismissing panelText and, in its onDismissed
 * handler, filling it and bringing it back in. activ holds the highlighted button, which goes back
 * to the Unnamed state when another is chosen or the view resets. Input handlers are attached
 * once, on the first StandartShow.
 */
using System;
using System.Collections;

using UnityEngine;

public class IgGuideDescription : MonoBehaviour {
  public UIPanel       panelText;
  public UIPanel       panelPlashka;

  public SpriteText    label;

  public IgListText    descriptionListText;

  public GameObject[]  buttons;

  RalreVoInputHelper     activ;
  bool                 isShow;
  bool                 wasAddDelegate;

  public void StandartShow() {
    AddDelegateOnInput();

    if( !isShow ) {
      panelPlashka.BringIn();
      panelText.BringIn();
      descriptionListText.SetTag( IgLocTag.GUI_HELP_NODESC );
      label.Text = " ";
    }
    else if(label.Text != " ") {
      panelText.onDismissed += () => {
        descriptionListText.SetTag( IgLocTag.GUI_HELP_NODESC );
        label.Text = " ";
        panelText.BringIn();
      };

      panelText.Dismiss();
    }

    if( activ != null ) {
      activ.State = "Unnamed";
    }

    activ = null;
    isShow = true;
  }

  public void StandartHide() {
    if( !isShow )
      return;

    panelPlashka.Dismiss();
    panelText.Dismiss();
    isShow = false;

    if( activ != null ) {
      activ.State = "Unnamed";
    }

    activ = null;
  }

  public void ImmediateHide() {
    panelPlashka.DismissImmediate();
    panelText.DismissImmediate();
    isShow = false;
    activ = null;
  }

  void Start() {
    ImmediateHide();
  }

  void AddDelegateOnInput() {
    if( wasAddDelegate )
      return;

    if( buttons != null ){
      for( int i = 0; i < buttons.Length; ++i ) {
        if( buttons[ i ] != null ) {
          RalreVoInputHelper[] cb = buttons[ i ].GetComponentsInChildren<RalreVoInputHelper>( true );

          if( cb != null ) {
            for( int j = 0; j < cb.Length; ++j ) {
              // Only controls named bg are wired; toggle buttons get changeStateOnInvoke off, so
              // only OnInput's State assignment changes their look.
              if( cb[ j ].gameObject.name == "bg" ) {
                if( cb[ j ].Control is UIStateToggleBtn ) {
                  ( cb[ j ].Control as UIStateToggleBtn ).changeStateOnInvoke = false;
                }

                cb[ j ].SetClickedControlAction( OnInput );
              }
            }
          }
        }
      }
    }

    wasAddDelegate = true;
  }

  public void OnInput( RalreVoInputHelper button ) {
    // Selecting the already active button, or null, does nothing.
    if( activ == button || button == null )
      return;

    if( activ != null ) {
      activ.State = "Unnamed";
    }

    button.State = "Active";
    activ = button;

    IgLocalized[] loc = button.gameObject.GetComponentsInChildren<IgLocalized>( true );

    // The text swap is skipped when the title already shows this topic's string.
    if( loc != null && loc.Length > 0 && label.Text != IgLocalization.i.GetString( new IgLocalizationTag( loc[ 0 ].tag ) ) ) {
      panelText.onDismissed += () => {
        const string ext = "_DESC";

        label.Text = IgLocalization.i.GetString( new IgLocalizationTag( loc[ 0 ].tag ) );

        descriptionListText.SetTag( new IgLocalizationTag( loc[ 0 ].tag + ext ) );

        panelText.BringIn();
      };

      panelText.Dismiss();
    }
  }

  #region localization

  [LocalizationTag]
  IEnumerator AddLocalizationTags() {
    if( buttons == null )
      yield break;

    foreach( GameObject b in buttons ) {
      if( b == null )
        continue;

      var cb = b.GetComponentsInChildren<RalreVoInputHelper>( true );

      if( cb == null )
        continue;

      foreach( var btn in cb ) {
        if( btn.gameObject.name == "bg" ) {
          IgLocalized[] locs = btn.gameObject.GetComponentsInChildren<IgLocalized>( true );

          if( locs == null )
            continue;

          foreach( var loc in locs ) {
            if( loc != null && !String.IsNullOrEmpty( loc.tag ) )
              yield return loc.tag + "_DESC";
          }
        }
      }
    }

    // One fixed tag is also reported, besides the ones derived from the buttons.
    yield return "HELP_LOOT_CHEST_GOLD_DESC_C";
  }

  #endregion
}

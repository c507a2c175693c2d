/*
 * Shows the HUD help page: four panels come in together, the header text is set, and each HUD
 * button in helpClick is wired to show the description of its paired help button in the shared
 * IgGuideDescription moved to descPlace. StandartHide returns to the parent IgGuideTitle, normally
 * by showing it once panelLeft finishes dismissing, or after a tutorial by telling the parent to
 * hide.
 */
using System;

using UnityEngine;

public class IgGuideHud : MonoBehaviour {
  public UIPanel            panel;
  public UIPanel            panelLeft;
  public UIPanel            panelRigth;
  public GameObject[]       somalyObjects;
  public IgGuideDescription desc;
  public GameObject         descPlace;


  /// <summary>
  /// Pairs a clickable HUD button with the help button whose topic the description view should show
  /// for it.
  /// </summary>
  [Serializable]
  public class IgGuideHelpDescription {
    public RalreVoInputHelper buttonHelp;
    public RalreVoInputHelper buttonHud;
  }

  public IgGuideHelpDescription[] helpClick;

  public IgGuideTitle      parent;

  [LocalizationField( "TextInfoHud" )]
  public SpriteText        textInfo;

  public UIPanel           textInfoPanel;

  bool                     isShow;
  bool                     afterTutorial;
  bool                     showDesc = true;

  private void SetTextInfoHud( [LocalizationTag( "TextInfoHud" )] IgLocalizationTag tagId ) {
    textInfo.Text = IgLocalization.instance.GetString( tagId );
  }

  public void StandartShow( bool isTutorial ) {
    afterTutorial = isTutorial;

    if( isTutorial ) {
      parent.ShowAfterTutorial();
    }

    if( !isShow ) {
      panel.BringIn();
      panelLeft.BringIn();
      panelRigth.BringIn();
      textInfoPanel.BringIn();

      SetTextInfoHud( IgLocTag.HELP_TITLE_HUD );

      if( helpClick != null && showDesc ) {
        for( int i = 0; i < helpClick.Length; ++i ) {
          helpClick[ i ].buttonHud.SetClickedControlAction( OnInput );
        }
      }

      if( showDesc ) {
        desc.gameObject.transform.position = descPlace.transform.position;
        desc.StandartShow();
      }
    }

    // Objects for the SOMA mission pack are enabled only when that pack is available, checked
    // again on every show.
    RalreVoManager.SetEnableEZGUI( somalyObjects, IgPlayerProfile.instance.IsMissionPackAvailable( IgDatabase.MissionPack.Ident.SOMA ), true );

    isShow = true;
    IgGuideTitle.FlurryEvent();
  }

  public void StandartHide() {
    if( !isShow )
      return;

    if( !afterTutorial ) {
      // The title is subscribed before Dismiss is called, so it reappears after the left panel's
      // animation ends.
      panelLeft.onDismissed += parent.StandartShow;
    }
    else {
      parent.StandartHide( true );
    }

    if( showDesc )
      desc.StandartHide();
    panel.Dismiss();
    panelLeft.Dismiss();
    panelRigth.Dismiss();
    textInfoPanel.Dismiss();

    isShow = false;
  }

  public void ImmediateHide() {
    panel.DismissImmediate();
    panelLeft.DismissImmediate();
    panelRigth.DismissImmediate();
    textInfoPanel.DismissImmediate();
    isShow = false;
  }

  private void Start() {
    ImmediateHide();
  }

  /// <summary>
  /// Linear search by HUD button; null when no pair matches, and OnInput then does nothing.
  /// </summary>
  private RalreVoInputHelper GetHelp( RalreVoInputHelper hud ) {
    if( helpClick != null ) {
      for( int i = 0; i < helpClick.Length; ++i ) {
        if( hud == helpClick[ i ].buttonHud )
          return helpClick[ i ].buttonHelp;
      }
    }

    return null;
  }

  private void OnInput( RalreVoInputHelper button ) {
    RalreVoInputHelper help = GetHelp( button );

    if( help != null ) {
      desc.OnInput( help );
    }
  }
}

/// <summary>
/// The pause menu's exit and restart buttons. Each needs two taps: the first one asks for
/// confirmation (the button shows the confirm text and the confirm panel comes in), the second one
/// does it. Any other button, back or a tap on the bare panel cancels the confirmation.
/// </summary>
public partial class IgGamePauseMenu {

    #region confirmation

    /// <summary>
    /// Confirmed: the menu closes and the mission is given up (the game goes back to the missions
    /// list); onExitGame runs once the panel is dismissed.
    /// </summary>
    private void ExitGame() {
      if( !exitGameBtn.Tap ) {
        AskConfirmation( StateEnum.EXIT_GAME );
        ActivateExitGameButton();
        return;
      }

      RestoreExitGameButton();
      state = StateEnum.HIDE;

      if( onExitGame != null )
        parentPanel.onDismissed += onExitGame;

      Hide();

      if( IgGame.isInstantiated )
        IgGame.i.StopCombat( IgGameState.SURRENDER );
    }

    /// <summary>
    /// Confirmed: a restart that costs energy spends one; without energy left the energy list
    /// opens instead (BackFromBuyEnergy comes back here with the confirmation still set). Then the
    /// menu closes and the mission restarts.
    /// </summary>
    private void Restart() {
      if( !restartBtn.Tap ) {
        AskConfirmation( StateEnum.RESTART );
        ActivateRestartButton();
        return;
      }

      bool free, energy;
      int  c, m;

      CheckRestart( out free, out energy, out c, out m );

      if( energy && !IgEnergyManager.i.SpentEnergyToMissionRestart( IgGame.i.missionParams.mission.ident ) ) {
        if( energyList == null ) {
          RestoreFromExitState();
          return;
        }

        state = StateEnum.ENERGY;
        confirmExitPanel.Dismiss();
        pauseStatePanel.Dismiss();
        RalreVoManager.SetStatePanels( elements, false, false, energyList.Show );
        return;
      }

      RestoreRestartButton();
      state = StateEnum.HIDE;
      Hide();

      if( IgGame.isInstantiated )
        IgGame.i.RestartMission();
    }

    /// <summary>
    /// Drops a pending exit or restart confirmation and goes back to the plain pause state.
    /// </summary>
    private void RestoreFromExitState() {
      state = StateEnum.PAUSE;

      RestoreExitGameButton();
      RestoreExitAppButton();
      RestoreRestartButton();

      confirmExitPanel.Dismiss();
    }

    private void AskConfirmation( StateEnum confirmState ) {
      // Only one confirmation is pending at a time.
      if( state == StateEnum.EXIT_GAME || state == StateEnum.EXIT_APP || state == StateEnum.RESTART )
        RestoreFromExitState();

      state = confirmState;
      HideSelectChallenge();
      confirmExitPanel.BringIn();
    }

    #endregion
}

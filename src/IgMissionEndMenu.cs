/*
 * Runs the end-of-mission screen. It maps the game's end state to a ProgressState and fills the
 * title, pack icons, hints, reward texts, chest slots and challenge buttons. It then shows either
 * a winshot picture with a share button or the result panels. Money is counted up in a chain of
 * stages; each stage checks that animationPart is 1 and passes control to the next through
 * onEndCalculate, which LateUpdate calls when a tween ends. animationPart then moves through 2 to
 * 5 for the chest and progress steps, and Continue skips or advances the current step. Close
 * dismisses the menu, and Hide gives input back.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

public class IgMissionEndMenu : MonoBehaviour {
               /// <summary>
               /// Seconds one count-up tween runs after its start delay. LateUpdate divides the
               /// elapsed time by this value to get progress from 0 to 1, and the modifier stage
               /// splits it into thirds to reveal its three check icons.
               /// </summary>
               public float time_to_calculate = 3f;
               /// <summary>
               /// Hold time before each tween starts moving. StartCalculate sets now_time to minus
               /// this value, so progress stays clamped at 0 and the start value is shown for this
               /// long (0.5 s by default).
               /// </summary>
               public float delay_to_calculate = 0.5f;
               /// <summary>
               /// Wait in seconds between CalcAll, which runs once the result panels are in, and
               /// the first count stage, CalcBullets.
               /// </summary>
               public float delay_to_begin_calculate = 1.5f;
               /// <summary>
               /// Wait in seconds after the total is shown before ShowChestAnimation runs. Continue
               /// in stage 2 can run it earlier, and the late Invoke then returns once
               /// animationPart has left 2.
               /// </summary>
               public float delay_to_move_chest = 1.0f;
               /// <summary>
               /// Store page opened by the Yes button of the rating dialog in ShowLikeDialog.
               /// </summary>
               private const string linkMarket = "market://details?id=com.example.antisquad";
               /// <summary>
               /// Main panels of the menu. When the result panels are shown instead of a winshot,
               /// the callback passed with their bring-in starts the count through CalcAll or, for
               /// RESTART, calls Continue.
               /// </summary>
               public UIPanel[] parentPanels;
               public UIPanel[] smallSizePanels;
               /// <summary>
               /// Sprite handed to IgBackground.Show when the menu opens and to IgBackground.Hide
               /// when it goes away.
               /// </summary>
               public IgSimpleSpriteResizer backsprite;
               // Задник
               public UIPanel backButtonPanel;
               /// <summary>
               /// Clicked is bound to Continue in Start, so each press advances or skips one step
               /// of the screen.
               /// </summary>
               public RalreVoInputHelper backButton;

               public SimpleSprite packIconLeft;
               public SimpleSprite packIconRight;

               /// <summary>
               /// Chest row, brought in only for VICTORY and together with missionEndPanels.
               /// </summary>
               public UIPanel chestPanel;
               /// <summary>
               /// The three chest slots showing profile loot 0, 1 and 2. The slot that matches
               /// reward.place is drawn empty so the new chest can move into it.
               /// </summary>
               public SimpleSprite chest0;
               public SimpleSprite chest1;
               public SimpleSprite chest2;
               /// <summary>
               /// Icon of the chest won in this mission (reward.lootChest), which
               /// moveChestAnimation moves toward the free slot.
               /// </summary>
               public SimpleSprite newChest;

               public GameObject reward_place;
               public SimpleSprite reward_icon;

               public UIPanel reward_animation;
               /// <summary>
               /// Bring-in transition whose first animation vector is set at runtime to the offset
               /// from newChest to the target slot.
               /// </summary>
               public UIPanel moveChestAnimation;
               /// <summary>
               /// Shown instead of the move when reward.place is not 0, 1 or 2, which is the path
               /// for a chest that cannot be stored.
               /// </summary>
               public UIPanel loseChestAnimation;

               public UIPanel victory_elements;
               public UIPanel defeat_elements;

               /// <summary>
               /// Result panels for the counted values. They are brought in for every end state
               /// except RESTART.
               /// </summary>
               public UIPanel[] missionEndPanels;

               public UIPanel winshot_elements;

               /// <summary>
               /// Count-up targets. allLoot, bonus and modif each get their own tween stage, while
               /// total is tweened alongside each of them.
               /// </summary>
               public SpriteText allLoot;
               public SpriteText bonus;
               public SpriteText total;
               public SpriteText modif;

               public GameObject specialConditionLabel;
               /// <summary>
               /// Check icons for the victory conditions. modNotBlood follows fullHealth,
               /// modNotDead follows allAlive and modSpecialCondition follows specialCondition.
               /// They start as CHALLENGE_UNCOMPLETE, and SetupModChecks switches them to complete
               /// or failed.
               /// </summary>
               public IgAutoSetupIcon modNotDead;
               public IgAutoSetupIcon modNotBlood;
               public IgAutoSetupIcon modSpecialCondition;

               public SpriteText title;
               public SpriteText mission_name;
               public SpriteText loot_type_title;

               /// <summary>
               /// One entry per challenge slot. ShowMissionEndMenu fills them from the profile's
               /// current challenges, and ClickFunction taps the buttons whose id was clicked.
               /// </summary>
               public ChallengeBtn[] challBtns = new ChallengeBtn[0];

               [SerializeField]
               private UIPanel shareButtonPanel;
               [SerializeField]
               private RalreVoInputHelper shareButton;

               /// <summary>
               /// Hint objects toggled by SetupHints: hintText after a victory, otherwise
               /// hintBackground together with hintItems or hintCharacter.
               /// </summary>
               public GameObject hintBackground;
               public GameObject hintText;
               public GameObject hintItems;
               public GameObject hintCharacter;
               public IgAutoSetupIcon hintCharacterIcon;

               #region Progress bar
               public SimpleSprite slider_new;
               public SimpleSprite slider_old;
               public IgAutoSetupIcon chalRewardIcon;
               public SpriteText chalRewardText;
               public UIPanel sliderPanel;

               /// <summary>
               /// Challenge progress bar component, added to this object in Start. Hide stops its
               /// animation.
               /// </summary>
               IgChallengeBarClass bar;

               public UIPanel[] progressPanels;

               /// <summary>
               /// Keeps the challenge slider animation to one run per menu instance, even if the
               /// progress panels are shown again; nothing in this class resets it.
               /// </summary>
               private bool wasShowProgressAnimation = false;

               public SpriteText gems_count;
               /// <summary>
               /// Reset to 0 and written to gems_count on each ShowMissionEndMenu call that does
               /// not close right away.
               /// </summary>
               private int gems_c = 0;

               public SpriteText pointsCount;
               public SpriteText desc;
               #endregion

               /// <summary>
               /// Holds -1 until the count begins. It stays -1 while a winshot is shown, so the
               /// first Continue starts the count instead of skipping a step. Value 3 is also where
               /// a RESTART starts, because a RESTART has no count or chest step.
               /// </summary>
               private int animationPart = -1;
               // 1 - Counting
               // 2 - CalcResultMoney
               // 3 - ChestAnimation
               // 4 - ChestDelay
               // 5 - ProgressShow

               bool wasStarted = false;

               /// <summary>
               /// End state chosen by ShowMissionEndMenu. GetReward, ShowLikeDialog and Continue
               /// read it later.
               /// </summary>
               private ProgressState state;
               IgGame.Reward reward;

               /// <summary>
               /// Victory condition results. GetReward resets them and fills them only for a
               /// victory in a running game, so other cases show the check icons as failed.
               /// </summary>
               bool allAlive = false;
               bool fullHealth = false;
               bool specialCondition = false;
               bool hasSpecialCondition = false;

               /// <summary>
               /// Seconds into the current tween. It starts negative, at minus delay_to_calculate.
               /// </summary>
               float now_time;

               /// <summary>
               /// Tween state read by LateUpdate. calcText counts from calc_start to calc_end with
               /// str_beg and str_end around the number, while total counts from calc_start_total
               /// to calc_end_total over the same time.
               /// </summary>
               SpriteText calcText;
               int calc_start;
               int calc_end;
               int calc_start_total;
               int calc_end_total;
               /// <summary>
               /// True while LateUpdate animates a tween. Continue clears it to stop the tween,
               /// which also keeps onEndCalculate from firing for that tween.
               /// </summary>
               bool isCalculate = false;
               string str_beg;
               string str_end;

               /// <summary>
               /// Set only when challenges are enabled and either the mission earned challenge
               /// points or there are no mission changes. It decides whether Continue moves to the
               /// progress view, and whether a RESTART shows anything at all.
               /// </summary>
               bool wasChallengeComplite = false;

               /// <summary>
               /// Next stage, which LateUpdate runs when the current tween ends.
               /// </summary>
               System.Action onEndCalculate = null;

               public AudioSource SoundToCalculate = null;

               /// <summary>
               /// Last shown column value at which the count sound was started. Starting at
               /// int.MaxValue makes the first frame differ, so the sound can start on it.
               /// </summary>
               private int oldcalcl = int.MaxValue;

               // Block screen after LostChest lesson
               bool BacketBlock = false;

               /// <summary>
               /// Set by Continue in stage 2 so a skipped move animation is brought in at once. It
               /// is read only on the path that moves the chest to slot 0, 1 or 2.
               /// </summary>
               bool chestImmediate = false;

               /// <summary>
               /// Winshot panel on screen, or null when no winshot was made. Continue dismisses it
               /// before the count starts.
               /// </summary>
               UIPanel current_winshot = null;
               // Start
               void Start() {
                              // Start can run twice, once from Unity and once from
                              // ShowMissionEndMenu when the menu is shown first. The flag keeps
                              // the event bindings and the bar component from being added a second
                              // time.
                              if (wasStarted) return;
                              wasStarted = true;

                              // The share button stays unusable until ShowMissionEndMenu enables
                              // it alongside a winshot.
                              RalreVoManager.SetEnableEZGUI(shareButton.gameObject, false);
                              shareButton.block = true;

                              // The texts are emptied so nothing from the scene shows before the
                              // count writes them.
                              allLoot.Text = string.Empty;
                              bonus.Text = string.Empty;
                              modif.Text = string.Empty;
                              total.Text = string.Empty;

                              // Both condition icons start as uncomplete until SetupModChecks
                              // decides them.
                              modNotBlood.SetupIcon("CHALLENGE_UNCOMPLETE");
                              modNotDead.SetupIcon("CHALLENGE_UNCOMPLETE");

                              // Panels
                              RalreVoManager.SetStatePanels(parentPanels, false, true);
                              // The panels start hidden at once, so ShowMissionEndMenu can bring
                              // in only the ones its path needs.
                              RalreVoManager.SetStatePanels(smallSizePanels, false, true);
                              defeat_elements.DismissImmediate();
                              victory_elements.DismissImmediate();
                              winshot_elements.DismissImmediate();
                              shareButtonPanel.DismissImmediate();
                              RalreVoManager.SetStatePanels(missionEndPanels, false, true);
                              RalreVoManager.SetStatePanel(chestPanel, false, true);

                              // Continue drives the whole step sequence. The same method is also
                              // the background callback set in ShowMissionEndMenu.
                              backButton.Clicked += Continue;

                              // Each button looks up its child controls once and reports its
                              // clicks to ClickFunction.
                              for(int i = 0; i < challBtns.Length; i++) {
                                             challBtns[i].Initial();
                                             challBtns[i].del = ClickFunction;
                              }

                              // The bar is created here at runtime and given the slider sprites
                              // and texts that it animates later in ShowProgressElements.
                              bar = gameObject.AddComponent<IgChallengeBarClass>();

                              bar.SetBarElements(slider_new,
                                                 slider_old,
                                                 pointsCount,
                                                 chalRewardIcon,
                                                 chalRewardText);

                              // The progress panels start hidden and appear only through
                              // ShowProgressElements.
                              RalreVoManager.SetStatePanels(progressPanels, false, true);

                              // Reward
                              reward_place.SetRenderableRecursively(false);

                              // Without a running game, the menu previews itself as a victory
                              // after 1.5 s, using the fixed reward built in GetReward.
                              if (IgGame.isInstantiated == false) Invoke("TestShow", 1.5f);
               }

               void TestShow() {
                              ShowMissionEndMenu(ProgressState.VICTORY);
               }

               /// <summary>
               /// Maps the game's end state to a ProgressState. Any other game state, or a missing
               /// game, leaves the menu untouched.
               /// </summary>
               public void OnBringIn() {
                              if (IgGame.isInstantiated) {
                                             switch (IgGame.i.gameState) {
                                                            case IgGameState.VICTORY:
                                                                           ShowMissionEndMenu(ProgressState.VICTORY);
                                                                           break;
                                                            case IgGameState.DEFEAT:
                                                                           ShowMissionEndMenu(ProgressState.DEFEAT);
                                                                           break;
                                                            case IgGameState.RESTART:
                                                                           ShowMissionEndMenu(ProgressState.RESTART);
                                                                           break;
                                                            case IgGameState.SURRENDER:
                                                                           ShowMissionEndMenu(ProgressState.SURRENDER);
                                                                           break;
                                             }
                              }
               }

               /// <summary>
               /// Builds the title tag from the enum name; for example, VICTORY gives
               /// "GUI_ME_VICTORY".
               /// </summary>
               static IgLocalizationTag GetStateTag(ProgressState state) {
                              return new IgLocalizationTag("GUI_ME_" + state.ToString());
               }

               /// <summary>
               /// Yields localization tags that this menu uses: a title for each state, every
               /// mission name, the names and descriptions of the sorted free challenges, and the
               /// fixed tags for titles, the rating dialog, the hint box and the challenge message.
               /// </summary>
               [LocalizationTag]
               IEnumerator LocalizationTags() {
                              foreach(ProgressState p in System.Enum.GetValues(typeof(ProgressState))) {
                                             yield return GetStateTag(p);
                              }

                              foreach(IgDatabase.Mission m in IgDatabase.Mission.allMissions) {
                                             yield return m.GetNameTag();
                              }
                              foreach(IgChallengeInfo c in IgSingletonClassic<IgChallengesManager>.instance.GeSortedtFreeChallenges()) {
                                             yield return c.name;
                                             yield return c.description;
                              }
                              yield return IgLocTag.GUI_ME_ACHIEVEMENT_TITLE;
                              yield return IgLocTag.GUI_ME_CHALLENGE_PROGRESS_TITLE;

                              yield return IgLocTag.GUI_LIKEIT_DESC;
                              yield return IgLocTag.GUI_LIKEIT_YES;
                              yield return IgLocTag.GUI_LIKEIT_NO;
                              yield return IgLocTag.GUI_LIKEIT_WAIT;

                              yield return IgLocTag.HINT_BOX;

                              yield return IgLocTag.GUI_ECHOSYSTEM_CHALLENGE_MET_COMPLETE;
               }

               // Show Mission End Menu

               void ShowMissionEndMenu(ProgressState _state) {
                              // Covers a bring-in that arrives before Unity has called Start.
                              if (wasStarted == false) Start();

                              // Sound effects from the mission are stopped so they do not play
                              // over the result sounds.
                              IgAudioManager.i.StopSfxSounds();

                              state = _state;
                              title.Text = IgSingletonClassic<IgLocalization>.instance.GetString(GetStateTag(state));

                              IgDatabase.Mission mission = null;
                              if (IgGame.isInstantiated) {
                                             mission = IgGame.i.missionParams.mission;
                              }

                              // RESTART skips the result panels, hints, reward and chests. It can
                              // only reach the challenge progress, and only when a challenge was
                              // completed.
                              if (state != ProgressState.RESTART) {
                                             if (state == ProgressState.VICTORY)
                                                            ShowResultPanel(victory_elements);
                                             else
                                                            ShowResultPanel(defeat_elements);

                                             // SetupHints picks its hint from state, so it must
                                             // run after state is set.
                                             SetupHints();

                                             IgIconDesc icon_desc;
                                             // Without a mission, the name is a fixed text and the
                                             // tutorial default icon is used.
                                             if (mission == null) {
                                                            mission_name.Text = "UNKNOWN MISSION";
                                                            icon_desc = IgIconsManager.instance.GetIcon("EMPTY_TUTOR_DEF");			// Default icon
                                             } else {
                                                            mission_name.Text = IgSingletonClassic<IgLocalization>.instance.GetString(mission.GetNameTag());
                                                            // Missions without a pack use the TUTOR ident, which
                                                            // gives the default icon name "EMPTY_TUTOR_DEF".
                                                            string ident = mission.pack == null ? IgDatabase.MissionPack.Ident.TUTOR.ToString() : mission.pack.ident.ToString();
                                                            icon_desc = IgIconsManager.instance.GetIcon("EMPTY_" + ident + "_DEF");			// Default icon
                                             }

                                             packIconLeft.SetupIcon(icon_desc);
                                             packIconLeft.InitUVs();
                                             packIconLeft.UpdateUVs();

                                             packIconRight.SetupIcon(icon_desc);
                                             packIconRight.InitUVs();
                                             packIconRight.UpdateUVs();

                                             // Order matters: GetReward fills reward and the
                                             // condition flags, which ShowSpecialConditions and
                                             // ShowChests then read.
                                             GetReward();
                                             ShowSpecialConditions();
                                             ShowChests();
                              }

                              // ==Challenges== 
                              var charr = IgSingletonClassic<IgPlayerProfile>.i.currentChallenges;

                              int n = 0;
                              // Walks the profile's current challenges in order, keeps those that
                              // have info with currentManaged set, and stops once every button is
                              // filled. For example, five challenges of which two are unmanaged
                              // fill three buttons.
                              for(int q = 0; q < charr.Length && n < challBtns.Length; q++) {
                                             var inf = IgSingletonClassic<IgChallengesManager>.instance.GetChallengeInfo(charr[q]);
                                             if (inf != null && inf.currentManaged)
                                                            challBtns[n++].SetInfo(inf.id, inf.score, inf.complete);
                              }
                              // Leftover buttons are cleared with a null id, which blanks and
                              // hides them.
                              for(; n < challBtns.Length; n++) {
                                             challBtns[n].SetInfo(null, 0, false);
                              }

                              // Selects the first button so its description is shown. If that
                              // button has no id, ClickFunction clears the description and untaps
                              // all buttons.
                              ClickFunction(ClickType.CHALLENGE, challBtns[0].Id);

                              wasChallengeComplite = false;

                              // With challenges enabled, a null MissionChanges also counts as
                              // complete. With challenges disabled the flag stays false, and
                              // Continue never opens the progress view.
                              if (IgGame.i.IsChallengesEnabled()) {
                                             IgChallengesManager.MissionChanges misin = IgSingletonClassic<IgChallengesManager>.instance.GetMissionChanges();

                                             if (misin == null) {
                                                            wasChallengeComplite = true;
                                             } else {
                                                            wasChallengeComplite = misin.challengePoints > 0;
                                             }
                              }
                              // ===============

                              if (state == ProgressState.RESTART && !wasChallengeComplite) {
                                             // A RESTART with nothing to show closes at once: the
                                             // menu is dismissed and PostMission is called after
                                             // the dismissal.
                                             Close();
                                             return;
                              }

                              // ================
                              // Progress show

                              gems_c = 0;
                              gems_count.Text = gems_c.ToString();

                              // The progress panels are hidden here, so a second showing starts
                              // again from the end view.
                              RalreVoManager.SetStatePanels(progressPanels, false, true);

                              // ================

                              if (state != ProgressState.RESTART) {
                                             current_winshot = null;
                                             // After the last tutorial is won, a picture prefab is
                                             // made, shown immediately and sent Start on its
                                             // children so they set up before the shot. It is
                                             // captured by MakeUIShot and then dismissed again.
                                             // The parent panels are visible only around the
                                             // capture.
                                             if (state == ProgressState.VICTORY && mission != null && mission.IsLastTutorial()) {

                                                            RalreVoManager.SetStatePanels(parentPanels, true, true);

                                                            GameObject obj = IgUtils.InstantiatePrefab("Prefabs/Winshot/CactusSavedPicture", "picscreen", gameObject, false);
                                                            if (obj != null) {
                                                                           current_winshot = obj.GetComponent<UIPanel>();
                                                                           current_winshot.BringInImmediate();
                                                                           IgUtilsExtensions.ForeachRecursively(current_winshot, delegate(GameObject q) { q.SendMessage("Start", SendMessageOptions.DontRequireReceiver); });
                                                                           if (IgWinshotMaker.isInstantiated) IgWinshotMaker.i.MakeUIShot(gameObject, new Vector3(0, -8f, -10), 250f, 500f);
                                                                           current_winshot.DismissImmediate();

                                                                           RalreVoManager.SetStatePanels(parentPanels, false, true);
                                                            }
                                             } else if (state == ProgressState.VICTORY && IgWinshotMaker.isInstantiated) {
                                                            // For other victories, MakeShot returning true means
                                                            // a winshot is ready in winshot_elements.
                                                            if (IgWinshotMaker.i.MakeShot(IgCombat.i.playerTeam, IgGame.i.missionParams))
                                                                           current_winshot = winshot_elements;
                                             }
                              }

                              // With a winshot on screen, animationPart stays -1 and the result
                              // panels stay hidden. The first Continue dismisses the picture and
                              // then starts the count.
                              if (current_winshot != null && state != ProgressState.RESTART) {
                                             // Показываем winshot
                                             current_winshot.BringIn();

                                             RalreVoManager.SetStatePanels(parentPanels, true, false);
                                             RalreVoManager.SetStatePanels(smallSizePanels, true, false);

                                             RalreVoManager.SetEnableEZGUI(shareButton.gameObject, true);
                                             shareButton.block = false;
                                             shareButtonPanel.BringIn();
                              } else {
                                             // Without a winshot, the next step runs as soon as
                                             // the parent panels are in: CalcAll for a normal end,
                                             // or Continue for RESTART, which moves from stage 3
                                             // to the progress view.
                                             if (state != ProgressState.RESTART)
                                                            animationPart = 1;
                                             else
                                                            animationPart = 3;

                                             System.Action onComplite = null;

                                             if (state == ProgressState.RESTART) {
                                                            onComplite = new System.Action(Continue);
                                             } else {
                                                            onComplite = new System.Action(CalcAll);
                                             }

                                             RalreVoManager.SetStatePanels(parentPanels, true, false, onComplite);
                                             RalreVoManager.SetStatePanels(smallSizePanels, true, false);

                                             if (state != ProgressState.RESTART) {
                                                            RalreVoManager.SetStatePanels(missionEndPanels, true, false);
                                             }

                                             // Without a winshot there is nothing to share, so the
                                             // share panel is hidden at once.
                                             shareButtonPanel.DismissImmediate();

                                             // The chest row appears only on victory. ShowChests
                                             // has still set its icons for other end states, but
                                             // the panel stays hidden.
                                             if (state == ProgressState.VICTORY) {
                                                            RalreVoManager.SetStatePanel(chestPanel, true, false);
                                             }
                              }

                              // Tapping the background also calls Continue, just like the back
                              // button.
                              if (IgBackground.isInstantiated) IgBackground.i.Show(backsprite, new System.Action(Continue), false);

                              // Disable Input
                              if (IgInput.isInstantiated) IgInput.instance.Disable(this);
               }

               // Скрыли
               void OnDismiss() {
                              // Hide undoes what ShowMissionEndMenu set up, including the input
                              // disable.
                              Hide();
               }

               // Calc Money

               //////// Calcs /////
               void CalcAll() {
                              // Each stage checks animationPart again, because Continue can skip
                              // the count while an Invoke or a tween is still pending. A late call
                              // then returns without starting anything again.
                              if (animationPart != 1)
                                             return;
                              Invoke("CalcBullets", delay_to_begin_calculate);
               }

               /// <summary>
               /// This stage only forwards to CalcLoot after the start delay, keeping the same
               /// stage check.
               /// </summary>
               void CalcBullets() {
                              if (animationPart != 1)
                                             return;
                              CalcLoot();
               }

               void CalcLoot() {
                              if (animationPart != 1)
                                             return;

                              // With no loot, its tween is skipped. Otherwise allLoot counts from
                              // 0 to lootMoney while total counts from 0 to lootMoney, and then
                              // CalcBonus runs.
                              if (reward.lootMoney <= 0) {
                                             allLoot.Text = "0";
                                             CalcBonus();
                              } else {
                                             onEndCalculate = CalcBonus;
                                             StartCalculate(allLoot, 0, reward.lootMoney, 0, reward.lootMoney, string.Empty, string.Empty);
                              }
               }

               void CalcBonus() {
                              if (animationPart != 1)
                                             return;

                              // The bonus counts from 0 to bonusMoney with a "+ " prefix, while
                              // total goes on from lootMoney to subtotalMoney.
                              if (reward.bonusMoney <= 0) {
                                             bonus.Text = "0";
                                             CalcModif();
                              } else {
                                             onEndCalculate = CalcModif;
                                             StartCalculate(bonus,
                                                            0, reward.bonusMoney,
                                                            reward.lootMoney, reward.subtotalMoney,
                                                            "+ ", string.Empty);
                              }
               }

               void CalcModif() {
                              if (animationPart != 1)
                                             return;

                              // A modifier of 0 shows all condition icons at once. Otherwise its
                              // absolute value counts up behind "+ " or "- " by sign, so -1500
                              // shows as "- 1500". Meanwhile total moves from subtotalMoney to
                              // totalMoney, and LateUpdate reveals the icons one by one.
                              if (reward.modMoney == 0) {
                                             modif.Text = "0";
                                             SetupModChecks();
                                             CalcAllMoney();
                              } else {
                                             onEndCalculate = delegate { CalcAllMoney(); };
                                             StartCalculate(modif,
                                                            0, Mathf.Abs(reward.modMoney),
                                                            reward.subtotalMoney, reward.totalMoney,
                                                            reward.modMoney >= 0 ? "+ " : "- ", string.Empty);
                              }
               }

               void SetupModChecks() {
                              SetupModChecks(0);
               }

               /// <summary>
               /// stad 0 sets all three icons. Values 1, 2 and 3 set only the blood, death and
               /// special-condition icon, in the order LateUpdate reveals them at thirds of the
               /// modifier tween. The special icon changes only when the mission has a special
               /// condition.
               /// </summary>
               void SetupModChecks(int stad) {
                              string uncomp = "CHALLENGE_FAILD";
                              string comp = "CHALLENGE_COMPLETE";

                              if (stad == 0 || stad == 1) {
                                             modNotBlood.SetupIcon(fullHealth ? comp : uncomp);
                                             if (modNotBlood.animation != null) modNotBlood.animation.Play();
                              }
                              if (stad == 0 || stad == 2) {
                                             modNotDead.SetupIcon(allAlive ? comp : uncomp);
                                             if (modNotDead.animation != null) modNotDead.animation.Play();
                              }
                              if (stad == 0 || stad == 3) {
                                             if (hasSpecialCondition && modSpecialCondition != null) {
                                                            modSpecialCondition.SetupIcon(specialCondition ? comp : uncomp);
                                                            if (modSpecialCondition.animation != null) modSpecialCondition.animation.Play();
                                             }
                              }
               }

               void CalcAllMoney() {
                              if (animationPart != 1)
                                             return;
                              // Stage 2 means the count is over and the chest step is next.
                              // ChestAnimDelay either ends at stage 4, when no chest was won, or
                              // schedules ShowChestAnimation.
                              animationPart = 2;
                              total.Text = reward.totalMoney.ToString();
                              ChestAnimDelay();
               }

               /// <summary>
               /// Hides both the end view and the progress view, stops the slider animation and the
               /// background, and gives input back to the owner that disabled it.
               /// </summary>
               void Hide() {
                              HideEndMissionElements();
                              HideProgressElements();

                              bar.StopAnimation();

                              RalreVoManager.SetStatePanels(parentPanels, false, false);
                              RalreVoManager.SetStatePanels(smallSizePanels, false, false);
                              if (IgBackground.isInstantiated) IgBackground.i.Hide(backsprite);

                              //Enable Input
                              if (IgInput.isInstantiated) IgInput.instance.Enable(this);
               }

               void GetReward() {
                              // The flags are reset each time, so a previous victory cannot carry
                              // over into a later defeat screen.
                              allAlive = false;
                              fullHealth = false;
                              specialCondition = false;
                              hasSpecialCondition = false;

                              if (IgGame.isInstantiated) {

                                             reward = IgGame.instance.reward;
                                             hasSpecialCondition = IgGame.i.HasSpecialCondition();

                                             // Condition results are fetched only for victories.
                                             if (state == ProgressState.VICTORY) {
                                                            IgGame.i.CalculateVictoryResults(out allAlive, out fullHealth, out specialCondition);
                                             }
                              } else {
                                             // Without a game, a Reward with fixed values is built
                                             // so the TestShow preview has numbers to count. Its
                                             // place of -1 sends the preview down the chest-loss
                                             // path.
                                             reward = new IgGame.Reward();
                                             reward.lootMoney = 65000;
                                             reward.bonusMoney = 25000;
                                             reward.modFactor = 0.1f;
                                             reward.place = -1;
                                             reward.lootChest = "chest_gold";
                              }

                              if (reward.constantReward) {
                                             loot_type_title.Text = IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.GUI_ME_LOOTFIX);
                              } else {
                                             loot_type_title.Text = IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.GUI_ME_LOOTKILL);
                              }
               }

               void ShowSpecialConditions() {
                              // The label and the special icon appear only when the mission has a
                              // special condition.
                              if (specialConditionLabel != null)
                                             specialConditionLabel.SetRenderableRecursively(hasSpecialCondition);
                              if (modSpecialCondition != null && hasSpecialCondition)
                                             modSpecialCondition.SetupIcon("CHALLENGE_UNCOMPLETE");
               }

               void ShowChests() {
                              // If any chest reference is missing, the icons are left as they are.
                              // ShowChestAnimation runs the same check and skips the animation.
                              if (!HasChestPanel())
                                             return;

                              // ОТКРЫТИЕ СУНДУКОВ
                              // Setup icons
                              string chest_name = IgSingletonClassic<IgPlayerProfile>.instance.loot(0);
                              // A slot is drawn empty when the profile has nothing there, or when
                              // it is reward.place, the slot the new chest will fill. Icon names
                              // are the chest ids in upper case, so "chest_gold" becomes
                              // "CHEST_GOLD".
                              if (string.IsNullOrEmpty(chest_name) || reward.place == 0) {
                                             IgIconDesc icon_desc = IgIconsManager.instance.GetIcon("EMPTY");
                                             chest0.SetupIcon(icon_desc);
                              } else {
                                             IgIconDesc icon_desc = IgIconsManager.instance.GetIcon(chest_name.ToUpper());
                                             chest0.SetupIcon(icon_desc);
                              }

                              chest_name = IgSingletonClassic<IgPlayerProfile>.instance.loot(1);
                              if (string.IsNullOrEmpty(chest_name) || reward.place == 1) {
                                             IgIconDesc icon_desc = IgIconsManager.instance.GetIcon("EMPTY");
                                             chest1.SetupIcon(icon_desc);
                              } else {
                                             IgIconDesc icon_desc = IgIconsManager.instance.GetIcon(chest_name.ToUpper());
                                             chest1.SetupIcon(icon_desc);
                              }

                              chest_name = IgSingletonClassic<IgPlayerProfile>.instance.loot(2);
                              if (string.IsNullOrEmpty(chest_name) || reward.place == 2) {
                                             IgIconDesc icon_desc = IgIconsManager.instance.GetIcon("EMPTY");
                                             chest2.SetupIcon(icon_desc);
                              } else {
                                             IgIconDesc icon_desc = IgIconsManager.instance.GetIcon(chest_name.ToUpper());
                                             chest2.SetupIcon(icon_desc);
                              }

                              if (string.IsNullOrEmpty(reward.lootChest)) {
                                             IgIconDesc icon_desc = IgIconsManager.instance.GetIcon("EMPTY");
                                             newChest.SetupIcon(icon_desc);
                              } else {
                                             IgIconDesc icon_desc = IgIconsManager.instance.GetIcon(reward.lootChest.ToUpper());
                                             newChest.SetupIcon(icon_desc);
                              }
               }

               /// <summary>
               /// reward.place is 0, 1 or 2 for the slot that receives the chest. Any other value
               /// is handled as a lost chest.
               /// </summary>
               int GetEmptySlot() {
                              return reward.place;
               }

               // Анимация открытия сундуков
               void ChestAnimDelay() {
                              // No chest was won, so the step goes straight to stage 4, where
                              // Continue can open the progress view or close.
                              if (string.IsNullOrEmpty(reward.lootChest)) {
                                             animationPart = 4;
                                             return;
                              }

                              // The delay gives the total a moment on screen before the chest
                              // moves.
                              Invoke("ShowChestAnimation", delay_to_move_chest);

               }

               /// <summary>
               /// Shows the hint phrase once, after the first lost chest. The Continue block set in
               /// ShowChestAnimation is lifted, and stage 4 is set, only after the phrase coroutine
               /// finishes.
               /// </summary>
               IEnumerator LoseChestDialog() {
                              if (IgCombat.isInstantiated) {
                                             IgLocString text = new IgLocString(IgLocTag.HINT_BOX);
                                             IgCombatUI.instance.Dialog.ReplaceCamera(IgCombatUI.instance.camera, -0.01f);
                                             yield return IgCombatUI.instance.Dialog.AddPhrase("CHA_Grenade_1", text.text, true);

                                             BacketBlock = false;
                                             animationPart = 4;
                              } else {
                                             yield break;
                              }
               }

               // Панель анимации сундуков не заданна
               bool HasChestPanel() {
                              // True only when both chest animations, the three slots and newChest
                              // are all assigned.
                              if (moveChestAnimation == null || loseChestAnimation == null)
                                             return false;
                              if (chest0 == null || chest1 == null || chest2 == null)
                                             return false;
                              if (newChest == null)
                                             return false;
                              return true;
               }

               // Показываем анимацию с сундуком
               void ShowChestAnimation() {
                              // Acts only in stage 2, whether reached by the delayed Invoke or by
                              // Continue.
                              if (animationPart != 2)
                                             return;

                              // Without the chest UI the step ends at stage 3. A lost chest is
                              // still reported through ChestLoss.
                              if (!HasChestPanel()) {
                                             animationPart = 3;
                                             if (GetEmptySlot() < 0)
                                                            IgGameEvent.Fire(new IgGameEvent.ChestLoss { id = reward.lootChest });
                                             return;
                              }

                              // A transition that is already running is finished at once, and the
                              // call returns while still in stage 2.
                              if (loseChestAnimation.IsTransitioning) {
                                             loseChestAnimation.GetTransition(UIPanelManager.SHOW_MODE.BringInForward).End();
                                             return;
                              }

                              if (moveChestAnimation.IsTransitioning) {
                                             moveChestAnimation.GetTransition(UIPanelManager.SHOW_MODE.BringInForward).End();
                                             return;
                              }

                              // Stage 3 marks the chest animation as running. Its onBroughtIn
                              // handler later moves the screen to stage 4.
                              animationPart = 3;

                              Vector3 slotPosition;
                              switch (GetEmptySlot()) {
                                             case 0:
                                                            slotPosition = chest0.gameObject.transform.position;
                                                            break;
                                             case 1:
                                                            slotPosition = chest1.gameObject.transform.position;
                                                            break;
                                             case 2:
                                                            slotPosition = chest2.gameObject.transform.position;
                                                            break;
                                             default:
                                                            // Lost chest: the loss panel is shown and ChestLoss
                                                            // is fired. The first time, while the LOST_CHEST
                                                            // hint is not yet set, BacketBlock makes Continue
                                                            // ignore presses; once the panel is in,
                                                            // LoseChestDialog shows the hint phrase and lifts
                                                            // the block.
                                                            loseChestAnimation.CheckActive = false;
                                                            loseChestAnimation.onBroughtIn += delegate() {
                                                                           animationPart = 4;
                                                            };

                                                            if (!IgSingletonClassic<IgPlayerProfile>.instance.GetHint(IgPlayerProfile.TutorialHint.LOST_CHEST)) {
                                                                           IgSingletonClassic<IgPlayerProfile>.instance.SetHint(IgPlayerProfile.TutorialHint.LOST_CHEST);
                                                                           BacketBlock = true;

                                                                           loseChestAnimation.onBroughtIn += delegate() {
                                                                                          RadicalRoutineExtensions.StartExtendedCoroutine(this, LoseChestDialog());
                                                                           };
                                                            }

                                                            RalreVoManager.SetStatePanel(loseChestAnimation, true, false);
                                                            IgGameEvent.Fire(new IgGameEvent.ChestLoss { id = reward.lootChest });
                                                            return;
                              }

                              // The first animation parameter of the bring-in gets the offset from
                              // the new chest to the slot. For example, a new chest at (0, 0, 0)
                              // and a slot at (2, 1, 0) give (2, 1, 0).
                              moveChestAnimation.GetTransition(UIPanelManager.SHOW_MODE.BringInForward).animParams[0].vec = slotPosition - newChest.gameObject.transform.position;

                              moveChestAnimation.onBroughtIn += delegate() {
                                             animationPart = 4;
                              };

                              // When chestImmediate was set by a skip in Continue, the panel is
                              // brought in without its transition.
                              RalreVoManager.SetStatePanel(moveChestAnimation, true, chestImmediate);
               }

               // Перемещение к прогрессу

               void GoToProgressDelay() {
                              // Runs only from stage 4. Continue sets stage 3 to 4 first, so it
                              // can jump here without waiting for the chest.
                              if (animationPart != 4)
                                             return;
                              animationPart = 5;

                              // The end view is hidden before the guide dialog and the progress
                              // panels appear.
                              HideEndMissionElements();

                              Camera c = null;
                              if (IgCombatUI.isInstantiated)
                                             c = IgCombatUI.instance.camera;

                              // The guide dialog gets the bar and the combat UI camera, or null
                              // when there is no combat UI.
                              IgGuideDialog.ShowChallengesInfo(bar, c);

                              ShowProgressElements();
               }

               // Анимация подсчета денег
               float Interpolate(float a, float b, float t) {
                              // t is clamped, so the negative time of the start delay holds the
                              // start value, and the extra frame past the end holds the end value.
                              t = Mathf.Clamp01(t);

                              // Ranges under 3000 count linearly.
                              if (Mathf.Abs(b - a) < 3000)
                                             return a + (b - a) * t;

                              // Larger ranges start on t². When the column range held in
                              // calc_start and calc_end exceeds 10000, they switch after t = 0.3
                              // to a log curve that reaches b at t = 1, since log10(1 + 999) / 3 =
                              // 1. At t = 0.3 the square gives 0.09 of the range and the log curve
                              // about 0.83. The test uses the column range even when the total
                              // pair is interpolated.
                              if (t > 0.3f && calc_end - calc_start > 10000)
                                             return a + (b - a) * Mathf.Log10(1 + 999f * t) / 3f;
                              else
                                             return a + (b - a) * t * t;
               }

               /// <summary>
               /// a to b is the column range, c to d the total range, and sb and se wrap the column
               /// number. A tween that is still running is cut short and its column set to its end
               /// value, without prefix, before the new one starts.
               /// </summary>
               void StartCalculate(SpriteText _calcText, int a, int b, int c, int d, string sb, string se) {

                              if (isCalculate) {
                                             isCalculate = false;
                                             calcText.Text = calc_end.ToString();
                              }

                              calc_start = a;
                              calc_end = b;
                              calc_start_total = c;
                              calc_end_total = d;
                              calcText = _calcText;
                              now_time = -delay_to_calculate;
                              str_beg = sb;
                              str_end = se;
                              isCalculate = true;
               }

               void LateUpdate() {
                              if (isCalculate) {
                                             // LateUpdate advances one tween step per frame, and
                                             // only while isCalculate is set.
                                             float t = Interpolate(calc_start, calc_end, now_time / time_to_calculate);
                                             // The shown value is rounded down to a whole hundred
                                             // by integer division: 12345.6 rounds to 12346 and
                                             // shows as 12300. Columns whose range is under 100
                                             // show the exact value.
                                             int i = Mathf.RoundToInt(t) / 100 * 100;

                                             if (Mathf.Abs(calc_start - calc_end) < 100)
                                                            i = Mathf.RoundToInt(t);

                                             // The StartCalculate calls here pass allLoot, bonus
                                             // or modif, so the column write and the total write
                                             // below go to different texts.
                                             if (calcText != total)
                                                            calcText.Text = str_beg + i.ToString() + str_end;

                                             // total follows its own range on the same clock, so
                                             // the column and the total finish together.
                                             t = Interpolate(calc_start_total, calc_end_total, now_time / time_to_calculate);
                                             int j = Mathf.RoundToInt(t) / 100 * 100;
                                             total.Text = j.ToString();

                                             // fnow_time is the time after this frame, which lets
                                             // the icon test see a threshold being crossed between
                                             // two frames.
                                             float fnow_time = now_time + Time.deltaTime;

                                             // In the modifier stage, the three icons are revealed
                                             // as now_time crosses 1/3, 2/3 and the end of
                                             // time_to_calculate; with the default of 3 s that is
                                             // at 1 s, 2 s and 3 s. The break allows at most one
                                             // reveal per frame.
                                             if (calcText == modif) {
                                                            int C = 3;
                                                            for(int q = 1; q <= C; q++) {
                                                                           if (now_time < time_to_calculate * q / C && fnow_time >= time_to_calculate * q / C) {
                                                                                          SetupModChecks(q);
                                                                                          break;
                                                                           }
                                                            }
                                             }

                                             now_time = fnow_time;

                                             // The tween ends about one frame past
                                             // time_to_calculate. Both texts snap to their exact
                                             // end values, and the next stage runs, which may
                                             // start a new tween at once.
                                             if (now_time >= time_to_calculate + Time.deltaTime) {
                                                            isCalculate = false;
                                                            calcText.Text = str_beg + calc_end.ToString() + str_end;
                                                            total.Text = calc_end_total.ToString();
                                                            if (onEndCalculate != null)
                                                                           onEndCalculate();
                                             }

                                             // The count sound starts again only when it has
                                             // stopped and the shown value has changed since it
                                             // was last started.
                                             if (SoundToCalculate != null && SoundToCalculate.clip != null && SoundToCalculate.isPlaying == false && i != oldcalcl) {
                                                            RalreVoManager.PlayGUIAudioSource(SoundToCalculate);
                                                            oldcalcl = i;
                                             }
                              }
               }




               // Back
               void Continue() {
                              // ANIMATION 1

                              if (animationPart < 1) {
                                             // Before the count, with a winshot on screen: the
                                             // winshot is dismissed, and once it is gone the
                                             // result panels are brought in with CalcAll, plus the
                                             // chest row on victory. Without a winshot the count
                                             // starts directly.
                                             animationPart = 1;

                                             // The bool cast uses UnityEngine.Object's conversion,
                                             // which is false for null and for a destroyed object.
                                             if ((bool)current_winshot) {
                                                            System.Action onClose = null;
                                                            onClose = delegate {
                                                                           RalreVoManager.SetStatePanels(missionEndPanels, true, false, CalcAll);
                                                                           if (state == ProgressState.VICTORY) {
                                                                                          RalreVoManager.SetStatePanel(chestPanel, true, false);
                                                                           }
                                                            };

                                                            current_winshot.onDismissed += onClose;
                                                            current_winshot.Dismiss();

                                                            shareButtonPanel.Dismiss();
                                             } else {
                                                            CalcAll();
                                             }
                                             return;
                              }

                              if (animationPart == 1) {
                                             // Stage 1 skip: stopping the tween keeps
                                             // onEndCalculate from firing. Every column, the icons
                                             // and the total are set to their final values, and
                                             // CalcAllMoney moves on to the chest step. A positive
                                             // modifier shows here without the "+ " the tween
                                             // uses, so 300 shows "300" and -300 shows "- 300".
                                             isCalculate = false;

                                             allLoot.Text = reward.lootMoney.ToString();
                                             bonus.Text = reward.bonusMoney.ToString();
                                             int r = reward.modMoney;
                                             modif.Text = (r >= 0 ? string.Empty : "- ") + Mathf.Abs(r);
                                             SetupModChecks();
                                             total.Text = reward.totalMoney.ToString();

                                             CalcAllMoney();
                                             return;
                              }

                              // ANIMATION 2
                              if (animationPart == 2) {
                                             // Stage 2 skip: the chest animation runs now instead
                                             // of after delay_to_move_chest, and without its
                                             // transition once the LOST_CHEST hint has been seen.
                                             isCalculate = false;

                                             if (GetEmptySlot() == -1 || IgSingletonClassic<IgPlayerProfile>.instance.GetHint(IgPlayerProfile.TutorialHint.LOST_CHEST))
                                                            chestImmediate = true;
                                             else
                                                            chestImmediate = false;

                                             total.Text = reward.totalMoney.ToString();
                                             ShowChestAnimation();
                                             return;
                              }

                              // ANIMATION 3
                              if (BacketBlock) return;

                              // From stage 3 or 4, the screen moves to the progress view only if
                              // challenges are on and a challenge was completed. Otherwise, and
                              // always from stage 5, the menu closes, after the rating dialog when
                              // that dialog applies.
                              if (IgGame.isInstantiated && IgGame.i.IsChallengesEnabled() && wasChallengeComplite) {
                                             if (animationPart == 3 || animationPart == 4) {
                                                            isCalculate = false;
                                                            total.Text = reward.totalMoney.ToString();

                                                            animationPart = 4;
                                                            GoToProgressDelay();

                                                            return;
                                             }
                              }

                              if (!ShowLikeDialog(Close)) Close();
               }

               /// <summary>
               /// Returns false when no dialog is shown, so the caller closes directly. The dialog
               /// needs Android or iPhone, a victory, a player who has not yet answered Yes or No,
               /// a completed "mini_tutor_4" mission and a network connection. Yes and No set
               /// SKIP_LIKEIT_DIALOG; the wait button only continues, so the dialog can come back
               /// after a later victory. Each button ends in onContinue.
               /// </summary>
               bool ShowLikeDialog(System.Action onContinue) {
                              if (Application.platform != RuntimePlatform.Android && Application.platform != RuntimePlatform.IPhonePlayer)
                                             return false;

                              if (state != ProgressState.VICTORY)
                                             return false;

                              if (IgSingletonClassic<IgPlayerProfile>.i.GetHint(IgPlayerProfile.TutorialHint.SKIP_LIKEIT_DIALOG))
                                             return false;

                              if (!IgSingletonClassic<IgPlayerProfile>.i.IsMissionComplete("mini_tutor_4"))
                                             return false;

                              if (Application.internetReachability == NetworkReachability.NotReachable)
                                             return false;

                              IgUtils.SystemMessageButtons3(IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.GUI_LIKEIT_TITLE),
                                                       IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.GUI_LIKEIT_DESC),
                                                       null, this,
                                                       IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.GUI_LIKEIT_YES),
                                                       delegate {
                                                                      Util.OpenURL(linkMarket);
                                                                      IgSingletonClassic<IgPlayerProfile>.i.SetHint(IgPlayerProfile.TutorialHint.SKIP_LIKEIT_DIALOG);
                                                                      onContinue();
                                                       }, IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.GUI_LIKEIT_NO),
                                                       delegate {
                                                                      IgSingletonClassic<IgPlayerProfile>.i.SetHint(IgPlayerProfile.TutorialHint.SKIP_LIKEIT_DIALOG);
                                                                      onContinue();
                                                       },
                                                       IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.GUI_LIKEIT_WAIT), onContinue);

                              return true;
               }

               // Close
               void Close() {
                              // PostMission is hooked to the panel's dismissal so it runs after
                              // the menu is gone. Without a game, the panel just dismisses.
                              UIPanel panel = GetComponent<UIPanel>();
                              if (IgGame.isInstantiated) panel.onDismissed += delegate { IgGame.i.PostMission(); };
                              panel.Dismiss();
               }

               #region ==== Helpers ===
               /// <summary>
               /// The result, chest, victory, defeat and share panels animate out. This is used
               /// both when moving to the progress view and by Hide.
               /// </summary>
               void HideEndMissionElements() {
                              RalreVoManager.SetStatePanels(missionEndPanels, false, false);
                              RalreVoManager.SetStatePanel(chestPanel, false, false);
                              defeat_elements.Dismiss();
                              victory_elements.Dismiss();
                              shareButtonPanel.Dismiss();
               }

               void HideProgressElements() {
                              RalreVoManager.SetStatePanels(progressPanels, false, false);
               }

               void ShowProgressElements() {
                              RalreVoManager.SetStatePanels(progressPanels, true, false);

                              // A null misin gives a full preview from 0 to 200 points. Otherwise
                              // the bar runs from the points held before this mission to the
                              // current total: a profile at 750 that earned 150 animates from 600
                              // to 750 over 6 s, and one that earned 0 shows the slider still at
                              // 750.
                              if (wasShowProgressAnimation == false) {
                                             wasShowProgressAnimation = true;

                                             IgChallengesManager.MissionChanges misin = IgSingletonClassic<IgChallengesManager>.instance.GetMissionChanges();
                                             int from, to;

                                             if (misin == null) {
                                                            misin = new IgChallengesManager.MissionChanges();
                                                            misin.challengePoints = 200;
                                                            from = 0;
                                                            to = 200;
                                             } else {
                                                            from = IgSingletonClassic<IgPlayerProfile>.instance.challengePoints - misin.challengePoints;
                                                            to = IgSingletonClassic<IgPlayerProfile>.instance.challengePoints;
                                             }

                                             if (from < to)
                                                            bar.PlaySliderAnimation(from, to, 6f, null, delegate { return UIManager.IsInstantiated && UIManager.instance.blockInput; });
                                             else
                                                            bar.ShowSlider(from, to);
                              }
               }

               #endregion

               /// <summary>
               /// An empty id, from a cleared button or from a click on an already tapped one,
               /// clears the description and untaps all buttons. A challenge id shows its
               /// description and taps the buttons that carry it. ACHIEVEMENT clicks change
               /// nothing.
               /// </summary>
               private void ClickFunction(ClickType t, string id) {
                              if (string.IsNullOrEmpty(id)) {
                                             desc.Text = string.Empty;
                                             for(int q = 0; q < challBtns.Length; q++) {
                                                            challBtns[q].SetTap(false);
                                             }
                                             return;
                              }

                              if (t == ClickType.CHALLENGE) {
                                             desc.Text = IgSingletonClassic<IgLocalization>.instance.GetString(IgChallengeInfo.IdToDesc(id));

                                             for(int q = 0; q < challBtns.Length; q++) {
                                                            challBtns[q].SetTap(challBtns[q].Id == id);
                                             }
                              }
               }



               /// <summary>
               /// Returns empty when there is no game, no mission params or no mission, which makes
               /// OnShare do nothing. Difficulties below EASY are shared as EASY.
               /// </summary>
               IgLocalizationTag GetShareText() {
                              if (IgGame.isInstantiated == false) return IgLocalizationTag.empty;
                              if (IgGame.i.missionParams == null) return IgLocalizationTag.empty;
                              if (IgGame.i.missionParams.mission == null) return IgLocalizationTag.empty;

                              if (IgGame.i.missionParams.difficulty < IgMissionDifficulty.EASY)
                                             return IgShareDialog.FormatMissionTag(IgGame.i.missionParams.mission.ident, IgMissionDifficulty.EASY);
                              else
                                             return IgShareDialog.FormatMissionTag(IgGame.i.missionParams.mission.ident, IgGame.i.missionParams.difficulty);
               }

               /// <summary>
               /// The share and back buttons are hidden while the share dialog is open. OnExitShare
               /// brings them back when the dialog exits.
               /// </summary>
               void OnShare() {
                              var reftag = GetShareText();
                              if (reftag.IsEmpty())
                                             return;

                              if (IgShareDialog.isInstantiated) {
                                             shareButtonPanel.Dismiss();
                                             backButtonPanel.Dismiss();

                                             if (!IgWWWInputHelper.CheckReachability(new IgLocalizationTag(IgShareDialog.instance.err_netw_title), new IgLocalizationTag(IgShareDialog.instance.err_netw_message)))
                                                            return;

                                             IgShareDialog.i.ShowShot(reftag, OnExitShare, IgShareDialog.ShowReason.MISSION_VICTORY);

                              }
               }

               void OnExitShare() {
                              shareButtonPanel.BringIn();
                              backButtonPanel.BringIn();
               }

               /// <summary>
               /// Brings the panel in and plays the AudioSource on it, if there is one.
               /// </summary>
               static void ShowResultPanel(UIPanel panel) {
                              panel.BringIn();

                              AudioSource source = panel.GetComponent<AudioSource>();
                              if (source != null)
                                             RalreVoManager.PlayGUIAudioSource(source);
               }

               #region Hints

               /// <summary>
               /// VICTORY shows the text hint. Other end states show ITEMS, or CHARACTER when a
               /// character upgrade is found.
               /// </summary>
               enum HintMode {
                              VICTORY,
                              ITEMS,
                              CHARACTER
               }

               /// <summary>
               /// Index into upLevels: Level holds the unit's level, while Weapon and Body hold the
               /// chain level of the bought upgrades of each kind.
               /// </summary>
               enum UnitUpgradeStepMode {
                              Level,
                              Weapon,
                              Body,
               }

               /// <summary>
               /// Order in which upgrades are suggested: five Level steps, two Weapon steps and two
               /// Body steps. Each step uses up one of that kind's count, and the first step whose
               /// count has reached zero is the suggestion.
               /// </summary>
               static UnitUpgradeStepMode[] hintUpgradeSteps = {
                              UnitUpgradeStepMode.Level,
                              UnitUpgradeStepMode.Level,
                              UnitUpgradeStepMode.Weapon,
                              UnitUpgradeStepMode.Level,
                              UnitUpgradeStepMode.Body,
                              UnitUpgradeStepMode.Level,
                              UnitUpgradeStepMode.Weapon,
                              UnitUpgradeStepMode.Level,
                              UnitUpgradeStepMode.Body,
               };

               /// <summary>
               /// Finds the price of the next suggested upgrade for a unit. Returns null when the
               /// unit has no info or when no step matches.
               /// </summary>
               static IgCurrencyConverter.Price GetCharacterUpgradePrice(string statId) {
                              IgPlayerProfile.UnitInfo unitInfo = IgSingletonClassic<IgPlayerProfile>.i.GetUnitInfo(statId);
                              if (unitInfo == null)
                                             return null;

                              int[] upLevels = { unitInfo.upgrades.level, 0, 0 };
                              IgCurrencyConverter.Price weaponPrice = null;
                              IgCurrencyConverter.Price bodyPrice = null;
                              // Only items with price 0 that are roots, not internal, available,
                              // visible in the shop and usable by this unit start a chain. Their
                              // later items are then walked, and level counts only the items that
                              // apply to the unit.
                              foreach (var ammunition in IgSingletonClassic<IgDatabase>.i.ammunitions) {
                                             if (ammunition.price != 0) continue;
                                             if (ammunition.childBranch) continue;
                                             if (ammunition.internal_use) continue;
                                             if (!ammunition.IsAvailable()) continue;
                                             if (!IgSingletonClassic<IgPlayerProfile>.instance.IsViewShopItem(ammunition.id, true)) continue;
                                             if (!ammunition.IsAmmunitionFor(statId)) continue;
                                             int level = 1;
                                             var current = ammunition.next;
                                             while (current != null) {
                                                            if (!current.IsAmmunitionFor(statId)) {
                                                                           current = current.next;
                                                                           continue;
                                                            }
                                                            // Each visible, available item in the chain falls
                                                            // into one of two cases. If it was bought, the count
                                                            // for the kind of the chain's root is set to this
                                                            // item's level, so later bought items overwrite
                                                            // earlier ones. If not, the kind gets this item's
                                                            // price, unless an earlier unbought item already set
                                                            // it.
                                                            if (IgSingletonClassic<IgPlayerProfile>.instance.IsViewShopItem(current.id, true)
                                                                && current.IsAvailable()) {
                                                                           if (IgSingletonClassic<IgPlayerProfile>.instance.AmmunitionWasBuyed(current.id)) {
                                                                                          if (ammunition.CheckType(IgDatabase.Ammunition.AmmunitionTypeMask.WEAPON)) {
                                                                                                         upLevels[(int)UnitUpgradeStepMode.Weapon] = level;
                                                                                          } else if (ammunition.CheckType(IgDatabase.Ammunition.AmmunitionTypeMask.BODY)) {
                                                                                                         upLevels[(int)UnitUpgradeStepMode.Body] = level;
                                                                                          }
                                                                           } else {
                                                                                          if (ammunition.CheckType(IgDatabase.Ammunition.AmmunitionTypeMask.WEAPON)) {
                                                                                                         if (weaponPrice == null)
                                                                                                                        weaponPrice = IgCurrencyConverter.GetAmmunitionBasePrice(current);
                                                                                          } else if (ammunition.CheckType(IgDatabase.Ammunition.AmmunitionTypeMask.BODY)) {
                                                                                                         if (bodyPrice == null)
                                                                                                                        bodyPrice = IgCurrencyConverter.GetAmmunitionBasePrice(current);
                                                                                          }
                                                                           }
                                                            }
                                                            current = current.next;
                                                            level += 1;
                                             }
                              }
                              // Example: level 2, one weapon, no body. Level goes 2 to 1, Level 1
                              // to 0, Weapon 1 to 0, and then the next Level step finds 0 and
                              // returns the next level price. A count higher than the steps of its
                              // kind goes negative and never matches.
                              foreach (UnitUpgradeStepMode hintUpgradeStep in hintUpgradeSteps) {
                                             if (upLevels[(int)hintUpgradeStep] == 0) {
                                                            switch (hintUpgradeStep) {
                                                                           case UnitUpgradeStepMode.Level:
                                                                                          var helper = new IgUnitUpgradeHelper(IgSingletonClassic<IgDatabase>.instance.GetStatById(statId), unitInfo.upgrades);
                                                                                          // The Level price comes from IgUnitUpgradeHelper,
                                                                                          // for the upgrade at the unit's current level.
                                                                                          return helper.GetParamUpgradePrice(IgUnitUpgrades.ParamType.Level, helper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Level));
                                                                           case UnitUpgradeStepMode.Weapon:
                                                                                          return weaponPrice;
                                                                           case UnitUpgradeStepMode.Body:
                                                                                          return bodyPrice;
                                                                           default:
                                                                                          return null;
                                                            }
                                             }
                                             upLevels[(int)hintUpgradeStep] -= 1;
                              }
                              return null;
               }

               /// <summary>
               /// Picks the player unit whose next upgrade price is lowest by Price.Compare; on a
               /// tie, the earlier unit is kept. Returns null without a combat, a team or any
               /// price.
               /// </summary>
               public static string SelectCharacterToUpdate() {
                              IgCurrencyConverter.Price minPrice = null;
                              if (IgCombat.isInstantiated == false || IgCombat.i.playerTeam == null)
                                             return null;
                              string result = null;
                              foreach (IgUnit unit in IgCombat.i.playerTeam) {
                                             IgCurrencyConverter.Price nextUpgradePrice = GetCharacterUpgradePrice(unit.statId);
                                             if (nextUpgradePrice == null)
                                                            continue;
                                             if (minPrice == null || IgCurrencyConverter.Price.Compare(nextUpgradePrice, minPrice) < 0) {
                                                            minPrice = nextUpgradePrice;
                                                            result = unit.statId;
                                             }
                              }
                              return result;
               }

               /// <summary>
               /// Victories show only the text hint. Other states show the background with the item
               /// hint, or the character hint with that unit's icon when SelectCharacterToUpdate
               /// finds one.
               /// </summary>
               void SetupHints() {
                              var hintMode = HintMode.VICTORY;
                              if (state != ProgressState.VICTORY) {
                                             hintMode = HintMode.ITEMS;
                                             string hintCharStatId = SelectCharacterToUpdate();
                                             if (hintCharStatId != null) {
                                                            hintMode = HintMode.CHARACTER;
                                                            if (hintCharacterIcon != null)
                                                                           hintCharacterIcon.SetupIcon(hintCharStatId);
                                             }
                              }
                              if (hintBackground != null)
                                             hintBackground.SetRenderableRecursively(hintMode != HintMode.VICTORY);
                              if (hintText != null)
                                             hintText.SetRenderableRecursively(hintMode == HintMode.VICTORY);
                              if (hintItems != null)
                                             hintItems.SetRenderableRecursively(hintMode == HintMode.ITEMS);
                              if (hintCharacter != null)
                                             hintCharacter.SetRenderableRecursively(hintMode == HintMode.CHARACTER);
               }

               #endregion

               /// <summary>
               /// Wraps one challenge button found under obj. Initial must run before SetInfo or
               /// SetTap, since it finds the input helper, the localizer, the points text and the
               /// icons.
               /// </summary>
               [Serializable]
               public class ChallengeBtn {

                              public GameObject obj;
                              RalreVoInputHelper btn;
                              IgLocalized loc;
                              SpriteText points;
                              SimpleSprite icon;
                              SimpleSprite diff;

                              public ClickButtonDelegate del;

                              string id;

                              public string Id { get { return id; } }

                              public void Initial() {
                                             // The first input helper and the first IgLocalized
                                             // under obj are used. Texts and sprites are matched
                                             // by the object names "_points", "_progress_icon" and
                                             // "_diff_icon".
                                             var input = obj.GetComponentsInChildren<RalreVoInputHelper>(true);
                                             btn = input[0];

                                             btn.Clicked += delegate {
                                                            if (string.IsNullOrEmpty(id)) return;
                                                            if (del == null) return;
                                                            // Sends the id while the button's State is "untap",
                                                            // and an empty id otherwise, which ClickFunction
                                                            // handles as a deselect.
                                                            del(ClickType.CHALLENGE, btn.State == "untap" ? id : string.Empty);
                                             };

                                             SpriteText[] texts = obj.GetComponentsInChildren<SpriteText>(true);

                                             for(int q = 0; q < texts.Length; q++) {
                                                            if (texts[q].gameObject.name == "_points") {
                                                                           points = texts[q];
                                                            }
                                             }

                                             loc = obj.GetComponentsInChildren<IgLocalized>(true)[0];

                                             SimpleSprite[] sprites = obj.GetComponentsInChildren<SimpleSprite>(true);

                                             for(int q = 0; q < sprites.Length; q++) {
                                                            if (sprites[q].gameObject.name == "_progress_icon") {
                                                                           icon = sprites[q];
                                                            } else if (sprites[q].gameObject.name == "_diff_icon") {
                                                                           diff = sprites[q];
                                                            }
                                             }
                              }

                              /// <summary>
                              /// Resets the tap, then fills in the name, the points, the difficulty
                              /// icon and the complete or failed icon. The difficulty icon is
                              /// "CHALLENGE_DIFF_" plus the points, so 3 gives "CHALLENGE_DIFF_3".
                              /// </summary>
                              public void SetInfo(string _id, int _p, bool _complete) {
                                             id = _id;
                                             btn.Tap = false;

                                             if (string.IsNullOrEmpty(id) == false) {
                                                            loc.Localize(IgChallengeInfo.IdToName(id));
                                                            points.Text = _p.ToString();

                                                            IgIconDesc icon_desc = IgIconsManager.instance.GetIcon("CHALLENGE_DIFF_" + _p.ToString());
                                                            diff.SetupIcon(icon_desc);

                                                            IgIconDesc icon_desc2;
                                                            if (_complete) icon_desc2 = IgIconsManager.instance.GetIcon("CHALLENGE_COMPLETE"); else icon_desc2 = IgIconsManager.instance.GetIcon("CHALLENGE_FAILD");
                                                            icon.SetupIcon(icon_desc2);
                                             } else {
                                                            // A slot without a challenge blanks its texts and
                                                            // hides the button's children, while turning the
                                                            // button's own renderer back on.
                                                            loc.LocalizeSpace();
                                                            points.Text = string.Empty;
                                                            btn.SetRenderableRecursively(false);
                                                            btn.renderer.enabled = true;
                                             }
                              }

                              public void SetTap(bool tap) {
                                             btn.Tap = tap;
                              }
               }

               /// <summary>
               /// Set from the game state in OnBringIn. Each name also forms a title tag through
               /// GetStateTag.
               /// </summary>
               public enum ProgressState {
                              VICTORY,
                              DEFEAT,
                              SURRENDER,
                              RESTART
               }

               /// <summary>
               /// The challenge buttons send only CHALLENGE.
               /// </summary>
               public enum ClickType {
                              CHALLENGE,
                              ACHIEVEMENT
               }

               /// <summary>
               /// Signature of ChallengeBtn.del, which Start binds to ClickFunction.
               /// </summary>
               public delegate void ClickButtonDelegate(ClickType t, string id);
}

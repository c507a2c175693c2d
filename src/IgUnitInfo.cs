/*
 * Drives a scrollable unit information panel. It shows a unit's name and description, a list of
 * stat buttons grouped by InfoButtonType, expandable rows of skill detail buttons under
 * skill-backed stats, and a hire or upgrade button with its price. Show stores the unit, a fresh
 * upgrade helper and the mode, rebuilds the buttons through UpdateInfoButtons and SetInfoButtons,
 * then selects either the unit itself or the first button of a type. Clicks go through
 * OnButtonClick to UpdateInformation, which fills the title and description, while storedButton
 * keeps the selection across rebuilds. Purchases pass through CurrencyOperations and a coroutine
 * that locks input, applies the purchase and refreshes everything.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

/// <summary>
/// Selection state lives in storedButton (a type row or a skill row) and unitButton (the unit
/// itself), and the code keeps their Tap flags opposite to each other.
/// </summary>
public class IgUnitInfo : MonoBehaviour {
	
	/// <summary>
	/// Every type row and skill row is an item of this list; row positions come from the list's
	/// item indexes, so the list must be reindexed after each insert or removal batch.
	/// </summary>
	[SerializeField] UIScrollList scrollList;
	[SerializeField] GameObject prefabButtonBig;
	[SerializeField] GameObject prefabButtonSmall;
	[SerializeField] IgNoMoneyMessage message;
	
	/// <summary>
	/// Shown together when the panel opens from hidden and hidden together by Hide.
	/// </summary>
	[SerializeField] UIPanel[] generalPanels;
	
	[SerializeField] IgLocalized desc_title;
	[SerializeField] IgListText desc_text;
	
	/// <summary>
	/// Animated on its own whenever the title and description change, so text swaps happen while it
	/// is hidden.
	/// </summary>
	[SerializeField] UIPanel updateInfoPanel;
	[SerializeField] UIPanel updateButtonsPanel;
	[SerializeField] SimpleSprite backCenterSprite;
	[SerializeField] SimpleSprite backUpSprite;
	/// <summary>
	/// UpdateBackground uses backHeightBig for unit info and dead units and backHeightSmall for
	/// every other selection, with the centre sprite shown only in the small case.
	/// </summary>
	[SerializeField] int backHeightBig = 352;
	[SerializeField] int backHeightSmall = 288;
	
	[SerializeField] SpriteText priceCount;
	[SerializeField] IgAutoSetupIcon priceIcon;
	
	[SerializeField] UIPanel downPanel;
	
	[SerializeField] UIPanel button_upgrade_panel;
	public RalreVoInputHelper button_upgrade; // make public, Ap make button enable/disable
	[SerializeField] IgLocalized button_upgrade_text;
	
	[SerializeField] PackedSprite levels_arrowCap;
	[SerializeField] SpriteText levels_count;
	
	[SerializeField] GameObject effect_duration;
	[SerializeField] SpriteText effect_duration_count;
	
	/// <summary>
	/// Values 0 to 9 double as indexes into buttons, and their order fixes the vertical order of
	/// groups in the scroll list because new rows are inserted before the first row of any later
	/// type. UNIT (-1) has no list and stands for the unit itself being selected. ToString names
	/// also build the NAME_, DESC_ and icon keys.
	/// </summary>
	public enum InfoButtonType {
		UNIT = -1,
		EFFECT = 0,
		HEALTH = 1,
		ARMOR = 2,
		DAMAGE = 3,
		RANGE = 4,
		AP = 5,
		MOVECOST = 6,
		SA = 7,
		SB = 8,
		DEAD = 9
	}
	/// <summary>
	/// The numeric order is used to sort a skill's detail rows, and ToString names build their
	/// NAME_ and DESC_ tags and default ids.
	/// </summary>
	public enum InfoButtonSkill {
		S_CHILDSKILL = 0,
		S_USECOST = 1,
		S_USECOST_PRIMARY = 2,
		S_HEAL = 3,
		S_DAMAGECHANGE = 4,
		S_DAMAGE = 5,
		S_SPLASHDAMAGE = 6,
		S_RANGE = 7,
		S_COOLDOWN = 8,
		S_DURATION = 9,
		S_IGNOREARMOR = 10,
		S_PIERCE = 11,
		S_ARMORADD = 12,
		S_IGNORESMOKE = 13,
		S_IGNORESMOKE_RESURRECT = 14,
		S_DAMAGEUSECOSTCHANGE = 15,
		S_MOVECOSTCHANGE = 16,
		S_TEMPORARILY_IMMOBILE = 17,
		S_APCHANGE = 18,
		S_APCHANGE_SELF = 19,
		S_APCHANGE_STUN = 20
	}
	
	/// <summary>
	/// Threshold compared against absolute values: move costs above it show "-", move or AP changes
	/// above it switch to the immobile or stun row types with no numbers, and ranges at or above it
	/// get no range row.
	/// </summary>
	public static readonly int miracle_constant = 600;
	/// <summary>
	/// Number of grouped lists, one per InfoButtonType value from EFFECT (0) to DEAD (9).
	/// </summary>
	public static readonly int ibtMax = 10;
	
	/// <summary>
	/// Null until the first SetInfoButtons; after that buttons[i] always holds the rows of type i
	/// in scroll list order.
	/// </summary>
	List<InfoTypeButton>[] buttons;
	bool wasStarted = false;
	/// <summary>
	/// Null means the unit itself is selected; otherwise either an InfoTypeButton or one of the
	/// InfoSkillButton rows under it.
	/// </summary>
	InfoButton storedButton = null;
	IgUnit storedUnit = null;
	/// <summary>
	/// Compared by Show against the new unit's statId to detect a repeat of the same unit.
	/// </summary>
	string storedUnitId = string.Empty;
	IgUnitUpgradeHelper storedUpgradeHelper;
	bool storedInGame = false;
	
	static IgLocalizationTag confirmGemsTag = IgLocTag.GUI_GEMS_CONFIRMINFO;
	static IgLocalizationTag upgradeTag = IgLocTag.GUI_UPGRADE;
	static IgLocalizationTag hireTag = IgLocTag.GUI_HIRE;
	
	public void SetNoMoneyMessage(IgNoMoneyMessage m) {
		message = m;
	}

	/// <summary>
	/// External button for the unit itself; it is tapped when unit info is selected and untapped
	/// when any info row is selected.
	/// </summary>
	public RalreVoInputHelper unitButton { get; set; }
	
	void Start() {
		// Start may also be triggered early, so the flag stops the scroll registration and click
		// subscription from happening twice.
		if(wasStarted) return;
		wasStarted = true;
		
		IgSingletonMonoBehaviour<RalreVoManager>.i.AddScroll(scrollList);
		
		button_upgrade.Clicked += this.OnUpgradeButtonClick;
		
		desc_text.SetString("1/br 2/br 3/br");
		
		IsShow = false;
		Hide(true);
	}
	
	//---------------------------------------------------------------------------------
	// Unit Info
	//---------------------------------------------------------------------------------
	
	void SetUnitInfo(IgUnit unit, bool inGame, bool? force) {
		// Init
		IgLocalizationTag nameTag;
		// Chooses the title tag and description for the unit itself, then applies them to the info
		// panel and makes the unit the selection.
		string descString;
		// Only in game does a dead unit get the dead texts; outside the game the normal name and
		// description are used.
		if(inGame && unit.dead) {
			nameTag = IgLocTag.NAME_DEAD;
			descString = IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.DESC_DEAD);
		} else {
			nameTag = IgUnit.GetNameTag(unit.statId);
			descString = IgSingletonClassic<IgLocalization>.i.GetString(IgUnit.GetDescriptionTag(unit.statId));
		}
		
		// Update panel
		UIPanel[] panels = new UIPanel[] {updateInfoPanel};
		// The unit view always passes big = true, so the tall background is used.
		Action changeAction = () => {
			UpdateInformationAction(nameTag, null, storedInGame, descString, true);
			if(force.HasValue) RalreVoManager.SetStatePanels(panels, true, false);
		};
		
		// force is three-valued: null applies the texts with no panel change, true applies them
		// and then sets the panel shown, false first sets the panel hidden and runs the change as
		// its callback, which then shows it again.
		if(!force.HasValue || force.Value) {
			changeAction();	
		} else if(force.HasValue && !force.Value) {
			RalreVoManager.SetStatePanels(panels, false, false, changeAction);
		}
		
		// Set selection to unit info
		
		if(storedButton != null) {
			storedButton.Tap = false;
			storedButton = null;
		}
		
		if(unitButton != null)
			unitButton.Tap = true;
	}
	
	/// <summary>
	/// Rebuilds every type group so it holds exactly the rows the unit needs, keeping existing rows
	/// where the count matches.
	/// </summary>
	void SetInfoButtons(IgUnit unit, IgUnitUpgradeHelper helper, bool inGame) {
		
		// On the first call the lists are created and any items already in the scroll list are
		// removed, so the list then holds only rows this class created.
		if(buttons == null) {
			// First time fill
			buttons = new List<InfoTypeButton>[ibtMax];
			for(int i = 0; i < ibtMax; i++) buttons[i] = new List<InfoTypeButton>();
			// make destroy
			IgSingletonMonoBehaviour<RalreVoManager>.i.DestroyListElements(scrollList);
		}
		
		// Resize list like without anything
		int scrollListCount = scrollList.Count;
		for(int i = 0; i < ibtMax; i++) {
			string[] ids;
			GetInfoButtonIds(unit, (InfoButtonType)i, inGame, out ids);
			ResizeInfoButtonsList(unit, helper, (InfoButtonType)i, inGame, ids);
			// Reindexing after each type is needed because the next type reads Index values to
			// find where to insert and which item to remove.
			scrollList.ReassignIndexes();
		}
		
		scrollList.ReScan();
		if(scrollListCount != scrollList.Count) {
			scrollList.RepositionItemsImmediate();
		}
	}
	
	/// <summary>
	/// force false sets the button panel hidden first and rebuilds inside its callback; force true
	/// rebuilds at once. Either way the panel is then set hidden immediately and shown again with
	/// onShown as the show callback, and onShow runs straight after the show starts.
	/// </summary>
	void UpdateInfoButtons(IgUnit unit, IgUnitUpgradeHelper helper, bool inGame, Action onShow, Action onShown, bool force = false) {
		UIPanel[] panels = new UIPanel[] {updateButtonsPanel};
		Action changeAction = () => {
			SetInfoButtons(unit, helper, inGame);
			
			RalreVoManager.SetStatePanels(panels, false, true);
			RalreVoManager.SetStatePanels(panels, true, false, onShown);
			
			if(onShow != null)
				onShow();			
		};
		
		if(!force) {
			RalreVoManager.SetStatePanels(panels, false, false, changeAction);
		} else {
			changeAction();
		}
	}
	
	/// <summary>
	/// Gives the ids of the rows one type should have; an empty array means no row. For a live unit
	/// with an unblocked primary skill, HEALTH, ARMOR, DAMAGE, RANGE, AP and MOVECOST each get one
	/// id equal to the type name, SA and SB use their skill id, and EFFECT uses the ids of active
	/// effects.
	/// </summary>
	static void GetInfoButtonIds(IgUnit unit, InfoButtonType type, bool inGame, out string[] ids) {
		
		// Case-insensitive substring test, so blockUnitInfoTypes "armor,health" hides both the
		// ARMOR and the HEALTH rows.
		if(CheckKey(unit.parms.raw.blockUnitInfoTypes, type.ToString())) {
			ids = new string[0];
			return;
		}
		
		// A dead unit gets only the DEAD row, in game or not.
		if(unit.dead) {
			if(type == InfoButtonType.DEAD)
				ids = new string[]{type.ToString()};
			else
				ids = new string[0];
			return;
		}
		
		switch(type) {
		case InfoButtonType.HEALTH:
		case InfoButtonType.ARMOR:
		case InfoButtonType.AP:
		case InfoButtonType.MOVECOST:
			ids = new string[]{type.ToString()};
			break;
		case InfoButtonType.DAMAGE:
			// && binds tighter than ||, so there is no row when the primary skill is missing, or
			// when the primary is blocked in game.
			if(unit.parms.primary == null || inGame && unit.parms.primary.isBlocked) {
				ids = new string[0];
			} else {
				ids = new string[]{type.ToString()};
			}
			break;
		case InfoButtonType.RANGE:
			// In game, range is shown if the primary is usable or either unblocked secondary has
			// range_upgrade; outside the game only the presence of a primary skill counts.
			if(inGame) {
				if((unit.parms.primary != null && !unit.parms.primary.isBlocked) || 
					(unit.parms.secondaryA != null && !unit.parms.secondaryA.isBlocked && unit.parms.secondaryA.raw.range_upgrade) ||
					(unit.parms.secondaryB != null && !unit.parms.secondaryB.isBlocked && unit.parms.secondaryB.raw.range_upgrade)) {
					ids = new string[]{type.ToString()};
				} else {
					ids = new string[0];
				}
			} else {
				if(unit.parms.primary == null)
					ids = new string[0];
				else
					ids = new string[]{type.ToString()};
			}
			break;
		case InfoButtonType.SA:
			if(unit.parms.secondaryA == null || inGame && unit.parms.secondaryA.isBlocked) {
				ids = new string[0];
			} else {
				ids = new string[]{unit.parms.secondaryA.id};
			}
			break;
		case InfoButtonType.SB:
			if(unit.parms.secondaryB == null || inGame && unit.parms.secondaryB.isBlocked) {
				ids = new string[0];
			} else {
				ids = new string[]{unit.parms.secondaryB.id};
			}
			break;
		case InfoButtonType.EFFECT:
			// Effects come from the combat singleton, so outside combat there are never EFFECT
			// rows.
			if(!IgSingletonMonoBehaviour<IgCombat>.isInstantiated) {
				ids = new string[0];
				break;
			}
			List<IgCombat.SkillEffect> effects = IgSingletonMonoBehaviour<IgCombat>.i.GetSkillEffects(unit);
			if(effects == null || effects.Count == 0) {
				ids = new string[0];
				break;
			}
			// The array is sized for every effect and filled compactly, then trimmed. With three
			// effects whose middle one has blockUnitInfoEffect set, idx ends at 2 and ids is
			// resized to 2.
			int idx = 0;
			ids = new string[effects.Count];
			for(int i = 0; i < effects.Count; i++) {
				if(effects[i].skill != null && !effects[i].skill.raw.blockUnitInfoEffect) {
					ids[idx] = effects[i].skill.id;
					idx++;
				}
			}
			if(ids.Length > idx) {
				Array.Resize(ref ids, idx);
			}
			break;
		default:
			ids = new string[0];
			break;
		}
	}
	
	/// <summary>
	/// Makes buttons[type] hold exactly ids.Length rows, removing extras from the end or inserting
	/// new ones at the group's position, then refreshes every row's skill rows and data. Only
	/// DAMAGE, SA and SB get a backing skill, so only those rows get an InfoSkillMirror.
	/// </summary>
	void ResizeInfoButtonsList(IgUnit unit, IgUnitUpgradeHelper helper, InfoButtonType type, bool inGame, string[] ids) {
		int needCount = ids.Length;
		int typei = (int)type;
		List<InfoTypeButton> list = buttons[typei];
		IgSkill skill = null;

		if(type == InfoButtonType.DAMAGE || type == InfoButtonType.SA || type == InfoButtonType.SB) {
			skill = unit.parms.primary;
			if(type == InfoButtonType.SA) skill = unit.parms.secondaryA;
			if(type == InfoButtonType.SB) skill = unit.parms.secondaryB;
		}

		// Extras are removed from the end. If the removed row or one of its skill rows is
		// selected, the selection is cleared first so it never points at a destroyed row.
		if(list.Count > needCount) {
			for(int i = list.Count - 1; i >= needCount; i--) {
				InfoTypeButton button = list[i];
				list.RemoveAt(i);
				if(storedButton != null) {	
					if(storedButton == button) {
						storedButton = null;
					} else if(button.mirrors != null && button.mirrors.buttons != null && button.mirrors.buttons.Count > 0) {
						for(int j = 0; j < button.mirrors.buttons.Count; j++) {
							if(button.mirrors.buttons[j] == storedButton) {
								storedButton = null;
								break;
							}
						}
					}
				}
				// Collapsing the skill rows first removes them from the scroll list before the
				// parent item goes.
				if(button.mirrors != null) {
					button.mirrors.Hide(button);
				}

				// The item is found through Index, which relies on the reindexing done after the
				// previous type.
				IUIListObject item = scrollList.GetItem(button.Index);
				scrollList.RemoveItem(item, false);

				IgSingletonMonoBehaviour<RalreVoManager>.i.DestroyGameObject(item.gameObject);
			}
		}
		
		if(list.Count < needCount) {
			// New rows go before the first row of the next non-empty later type, or at the end. If
			// HEALTH needs one row and ARMOR's first row sits at index 3, the new HEALTH row is
			// inserted at 3.
			int idx = scrollList.Count;
			for(int i = typei + 1; i < buttons.Length; i++) {
				if(buttons[i].Count == 0)
					continue;
				idx = buttons[i][0].Index;
				break;
			}
			for(int i = list.Count; i < needCount; i++) {
				InfoTypeButton button = new InfoTypeButton();
				UIListItemContainer container = button.Create(prefabButtonBig, OnButtonClick);
				
				list.Add(button);

				// Mirrors are attached at creation only, so a type whose skill is null never gets
				// one.
				if(skill != null) {
					button.mirrors = new InfoSkillMirror();
				}

				scrollList.InsertItem(container, idx);
				idx++;

			}
		}
		
		// Every row is refreshed, including kept ones, so counts and levels follow the new unit
		// state.
		for(int i = 0; i < needCount; i++) {
			if(list[i].mirrors != null && skill != null) {
				string id = string.Empty;
				// If a skill row of this button is selected, its Id is remembered and the
				// selection cleared, because Update collapses and recreates those rows.
				if(storedButton != null && list[i].mirrors.buttons != null && list[i].mirrors.buttons.Count > 0) {
					int idx = list[i].mirrors.buttons.FindIndex((obj) => {
						return obj == storedButton;
					});
					if(idx != -1) {
						id = storedButton.Id;
						storedButton = null;
					}
				}
				list[i].mirrors.Update(list[i], prefabButtonSmall, OnButtonClick, 
					unit, helper, skill, inGame);
				// After the rebuild the selection goes back to the new row with the same Id, or to
				// the parent row if that row no longer exists, and is tapped again.
				if(!string.IsNullOrEmpty(id) && list[i].mirrors.buttons != null && list[i].mirrors.buttons.Count > 0) {
					int idx = list[i].mirrors.buttons.FindIndex((obj) => {
						return obj.Id == id;
					});
					if(idx != -1) {
						storedButton = list[i].mirrors.buttons[idx];
					} else {
						storedButton = list[i];
					}
					storedButton.Tap = true;
				}
			}
			// Runs after the mirror update so SetInfo can set the corner from the new element
			// count.
			list[i].SetInfo(unit, helper, type, ids[i], inGame);
		}
	}

	/// <summary>
	/// Clicking the selected row toggles its skill rows. Clicking another row moves the selection
	/// to it, expands its skill rows while collapsing all others, untaps the unit button and loads
	/// its description with the panel animation.
	/// </summary>
	void OnButtonClick(InfoButton button) {
		// Taken before any expand or collapse so a change in row count can be detected afterwards.
		int listCount = scrollList.Count;

		if(button == storedButton) {

			InfoTypeButton typeButton = button as InfoTypeButton;
			if(typeButton != null && typeButton.mirrors != null) {
				if(typeButton.mirrors.IsShow) {
					typeButton.mirrors.Hide(typeButton);
				} else {
					HideMirrors(typeButton);
					typeButton.mirrors.Show(typeButton);
				}
			}

		} else {
			// The previous row is left alone when its container or object is gone or its object
			// carries the manager's destroyTag.
			if(storedButton != null && storedButton.container != null && storedButton.container.gameObject != null && storedButton.container.gameObject.tag != RalreVoManager.destroyTag) {
				storedButton.Tap = false;
			}

			button.Tap = true;

			storedButton = button;

			InfoTypeButton typeButton = storedButton as InfoTypeButton;
			// Expansion happens only when the mirror has elements.
			if(typeButton != null && typeButton.mirrors != null && typeButton.mirrors.Count > 0) {
				HideMirrors(typeButton);
				typeButton.mirrors.Show(typeButton);
			}

			if(unitButton != null)
				unitButton.Tap = false;
			
			UpdateInformation(storedUnit, storedButton, storedInGame, false);
		}

		// Expanding or collapsing skill rows changes the item count, and only then are positions
		// recalculated and a rescan requested.
		if(listCount != scrollList.Count) {
			scrollList.RepositionItemsImmediate();
			scrollList.NeedReScan();
		}
		
		// Scrolls to the clicked row using the index it has after any expand or collapse.
		scrollList.ScrollToItem(button.Index, scrollList.positionEaseDuration);
	}

	/// <summary>
	/// Collapses every expanded skill group except the one under exclude; OnButtonClick calls it
	/// before each expand, so clicks leave at most one group open.
	/// </summary>
	void HideMirrors(InfoButton exclude) {
		if(buttons == null)
			return;
		for(int i = 0; i < buttons.Length; i++) {
			for(int j = 0; j < buttons[i].Count; j++) {
				InfoTypeButton typeButton = buttons[i][j];
				if(typeButton != exclude && typeButton.mirrors != null && typeButton.mirrors.IsShow) {
					typeButton.mirrors.Hide(typeButton);
				}
			}
		}
	}
	
	/// <summary>
	/// Builds the title tag and description for a selected row, then applies them using the same
	/// three-valued force as SetUnitInfo. A null button changes nothing.
	/// </summary>
	void UpdateInformation(IgUnit unit, InfoButton button, bool inGame, bool? force) {
		if(button == null)
			return;
		
		// Get update string
		IgLocalizationTag nameTag;
		string descString = string.Empty;
		if(inGame && unit.dead) {
			nameTag = GetButtonNameTag(InfoButtonType.DEAD.ToString());
			descString = IgSingletonClassic<IgLocalization>.i.GetString(GetButtonDescTag(InfoButtonType.DEAD.ToString()));
		} else {
			// The title reuses the localization tag already on the row's own label.
			nameTag = new IgLocalizationTag(button.tag);
			InfoTypeButton typeButton = button as InfoTypeButton;
			if(typeButton != null && typeButton.type == InfoButtonType.RANGE) {
				// RANGE text is the base description plus one line per skill of the unit's weapon
				// with a positive range_change. A weapon with two such skills, changing range by 1
				// and 2, adds two formatted DESC_RANGE_UP lines.
				string range = IgSingletonClassic<IgLocalization>.i.GetString(GetButtonDescTag(typeButton.Id));
				
				IgDatabase.Ammunition weapon = IgSingletonClassic<IgDatabase>.i.FindAmmunitionById(unit.GetDescAmmunition(IgDatabase.Ammunition.AmmunitionType.WEAPON));
				if(weapon != null && weapon.skill != null) {
					foreach(IgDatabase.Skill s in weapon.skill) {
						if(s.range_change > 0) {
							string add = IgSingletonClassic<IgLocalization>.instance.GetString(IgLocTag.DESC_RANGE_UP);
							add = string.Format(add, 
								IgSingletonClassic<IgLocalization>.i.GetString(IgDatabase.GetAmmunitionNameTag(weapon.id)), 
								s.range_change.ToString());
							range += '\n' + add;
						}
					}
				}
				
				descString = range;
			} else if(typeButton != null) {
				switch(typeButton.type) {
				case InfoButtonType.DAMAGE:
					descString = IgSkillDescription.GetSkillDescString(unit.parms.primary);
					break;
				case InfoButtonType.SA:
					descString = IgSkillDescription.GetSkillDescString(unit.parms.secondaryA);
					break;
				case InfoButtonType.SB:
					descString = IgSkillDescription.GetSkillDescString(unit.parms.secondaryB);
					break;
				case InfoButtonType.EFFECT:
					// An active effect is described from its skill; if it is no longer active, the
					// plain DESC_<id> text is used.
					IgSkill skill = FindSkillInEffects(unit, typeButton.Id);
					if(skill == null) {
						descString = IgSingletonClassic<IgLocalization>.i.GetString(GetButtonDescTag(typeButton.Id));
					} else {
						descString = IgSkillDescription.GetSkillEffectDescString(skill);
					}
					break;
				default:
					descString = IgSingletonClassic<IgLocalization>.i.GetString(GetButtonDescTag(typeButton.Id));
					break;
				}
			} else {
				// For a skill row, child-skill rows describe the child skill found in the unit's
				// skills, and every other row uses DESC_<Id>.
				InfoSkillButton ssb = button as InfoSkillButton;
				if(ssb != null && ssb.type == InfoButtonSkill.S_CHILDSKILL) {
					IgSkill skill = FindChildSkillById(unit, ssb.Id);
					if(skill != null) {
						descString = IgSkillDescription.GetSkillDescString(skill);
					} else {
						descString = IgSingletonClassic<IgLocalization>.i.GetString(GetButtonDescTag(ssb.Id));
					}
				} else {
					descString = IgSingletonClassic<IgLocalization>.i.GetString(GetButtonDescTag(button.Id));
				}
			}
		}
		
		// Update panel
		UIPanel[] panels = new UIPanel[] {updateInfoPanel};
		Action changeAction = () => {
			// The tall background is used here only for a dead unit in game.
			UpdateInformationAction(nameTag, button, inGame, descString, inGame && unit.dead);
			if(force.HasValue) RalreVoManager.SetStatePanels(panels, true, false);
		};
		
		if(!force.HasValue || force.Value) {
			changeAction();
		} else if(force.HasValue && !force.Value) {
			RalreVoManager.SetStatePanels(panels, false, false, changeAction);
		}
	}

	/// <summary>
	/// Searches primary, then secondaryA, then secondaryB, and in each onAttack before onKill; the
	/// first match wins. Null or empty input returns null.
	/// </summary>
	public static IgSkill FindChildSkillById(IgUnit unit, string id) {
		if(unit == null || unit.parms == null || string.IsNullOrEmpty(id))
			return null;
		IgSkill skill = null;
		skill = FindChildSkillInSkill(unit.parms.primary, id);
		if(skill != null)
			return skill;
		skill = FindChildSkillInSkill(unit.parms.secondaryA, id);
		if(skill != null)
			return skill;
		skill = FindChildSkillInSkill(unit.parms.secondaryB, id);
		if(skill != null)
			return skill;
		return null;
	}
	
	static IgSkill FindChildSkillInSkill(IgSkill parent, string id) {
		if(parent == null)
			return null;
		
		IgSkill skill = null;
		skill = FindSkillInArray(parent.onAttack, id);
		if(skill != null)
			return skill;
		skill = FindSkillInArray(parent.onKill, id);
		if(skill != null)
			return skill;
		
		return null;
	}
	/// <summary>
	/// Returns the first element whose id equals id, or null for a null or empty array or no match.
	/// </summary>
	static IgSkill FindSkillInArray(IgSkill[] arr, string id) {
		if(arr == null || arr.Length == 0)
			return null;
		int idx = Array.FindIndex(arr, (obj) => {
			return obj.id == id;
		});
		if(idx != -1) {
			return arr[idx];
		}
		return null;
	}
	static IgSkill FindSkillInEffects(IgUnit unit, string id) {
		IgCombat.SkillEffect effect = FindSkillEffect(unit, id);
		
		if(effect == null || effect.skill == null)
			return null;
		
		return effect.skill;
	}
	/// <summary>
	/// Returns null for missing unit, parms or id, when the combat singleton does not exist, or
	/// when no effect carries a skill with this id; null entries are skipped.
	/// </summary>
	static IgCombat.SkillEffect FindSkillEffect(IgUnit unit, string id) {
		if(unit == null || unit.parms == null || string.IsNullOrEmpty(id) || !IgSingletonMonoBehaviour<IgCombat>.isInstantiated) {
			return null;
		}
		List<IgCombat.SkillEffect> effects = IgSingletonMonoBehaviour<IgCombat>.i.GetSkillEffects(unit);
		if(effects == null || effects.Count == 0) {
			return null;
		}
		int idx = effects.FindIndex((obj) => {
			return obj != null && obj.skill != null && obj.skill.id == id;
		});
		if(idx == -1) {
			return null;
		}
		
		return effects[idx];
	}
	
	/// <summary>
	/// Applies levels, title, text and background in that order; b is null for unit info.
	/// </summary>
	void UpdateInformationAction(IgLocalizationTag t, InfoButton b, bool inGame, string d, bool big) {
		UpdateLevels(b, inGame);
		
		desc_title.Localize(t);
		desc_text.SetString(d);
		
		UpdateBackground(big);
	}
	
	/// <summary>
	/// For an effect row the remaining useCount is shown in the duration box and the level display
	/// is left as it is. For other rows the duration box is cleared and the level shows as 1-based
	/// "next / max": CurLevel 1 and MaxLevel 3 give "2 / 4" with an up arrow. In game, at max
	/// level, or with no button (0 == 0), the level is blank.
	/// </summary>
	void UpdateLevels(InfoButton b, bool inGame) {
		InfoTypeButton typeButton = b as InfoTypeButton;
		if(typeButton != null && typeButton.type == InfoButtonType.EFFECT) {
			IgCombat.SkillEffect effect = FindSkillEffect(storedUnit, b.Id);
			if(effect != null && effect.useCount > 0) {
				RalreVoManager.SetEnableEZGUI(effect_duration, true);
				effect_duration_count.Text = effect.useCount.ToString();
			}
			return;
		}
		
		RalreVoManager.SetEnableEZGUI(effect_duration, false);
		effect_duration_count.Text = string.Empty;
		
		int level = b == null ? 0 : b.CurLevel;
		int maxLevel = b == null ? 0 : b.MaxLevel;
		
		if(inGame || level == maxLevel) {
			levels_count.Text = string.Empty;
			levels_arrowCap.SetState("empty");
		} else {
			levels_count.Text = (level + 1).ToString() + " / " + (maxLevel+1).ToString();
			levels_arrowCap.SetState("up");
		}
	}
	
	/// <summary>
	/// Returns the price the action button would charge, or null. There is none in game or for
	/// non-allies. In normal mode an unbought unit gets its buy price and a bought one the price of
	/// its next level. In fixed team mode only bought units get a level price.
	/// </summary>
	IgCurrencyConverter.Price CheckUpgradeElements(IgUnit unit, bool inGame) {
		if(inGame || !IgDatabase.IsUnitAlly(unit.statId))
			return null;
		bool fixedMode = IgTeam_Logic.IsFixedTeamMode();
		bool wasBuy = IgSingletonClassic<IgPlayerProfile>.i.UnitWasBuy(unit.statId);
		IgCurrencyConverter.Price _price = null;
		if(!fixedMode) {
			if(!wasBuy) {
				_price = IgCurrencyConverter.GetUnitBuyPrice(unit.statId);
			} else {
				_price = storedUpgradeHelper.GetParamUpgradePrice(IgUnitUpgrades.ParamType.Level, storedUpgradeHelper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Level));
			}
		} else if(wasBuy) {
			_price = storedUpgradeHelper.GetParamUpgradePrice(IgUnitUpgrades.ParamType.Level, storedUpgradeHelper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Level));
		}
		return _price;
	}
	
	void UpdatePrice(IgUnit unit, bool inGame) {
		IgCurrencyConverter.Price _price = CheckUpgradeElements(unit, inGame);
		
		// A null price or a price of 0 shows an empty icon and no number.
		if(_price != null && _price.price > 0) {
			priceIcon.SetupCurrencyIcon(_price.curr);
			priceCount.Text = _price.price.ToString();
		} else {
			priceIcon.SetupEmptyIcon();
			priceCount.Text = string.Empty;
		}
	}
	
	void UpdateUpgradeButton(IgUnit unit, bool inGame) {
		IgCurrencyConverter.Price _price = CheckUpgradeElements(unit, inGame);
		
		// The button is hidden for a null or zero price; otherwise its label reads upgrade for
		// bought units and hire for unbought ones.
		if(_price == null || _price.price == 0) {
			HideButtonUpgrade();
		} else {
			bool wasBuy = IgSingletonClassic<IgPlayerProfile>.i.UnitWasBuy(unit.statId);
			ShowButtonUpgrade(wasBuy);
		}
	}
	
	void HideButtonUpgrade() {
		// The block flag makes hiding and showing act only on a real change of state.
		if(!button_upgrade.block) {
			RalreVoManager.SetEnableEZGUI(button_upgrade.gameObject, false);
			button_upgrade.block = true;
		}
	}
	
	void ShowButtonUpgrade(bool wasBuy) {
		if(button_upgrade.block) {
			RalreVoManager.SetEnableEZGUI(button_upgrade.gameObject, true);
			button_upgrade.block = false;
		}
		if(wasBuy) {
			button_upgrade_text.Localize(upgradeTag);
		} else {
			button_upgrade_text.Localize(hireTag);
		}
	}
	
	void UpdateBackground(bool big) {
		// Big turns the centre sprite off and gives the upper sprite backHeightBig; small turns it
		// on with backHeightSmall.
		RalreVoManager.SetEnableEZGUI(backCenterSprite.gameObject, !big);
		backUpSprite.SetSize(backUpSprite.width, big ? backHeightBig : backHeightSmall);
	}
	
	/// <summary>
	/// A positive buy price takes the buy path; otherwise the next level price is used, and nothing
	/// happens when that is 0 too. Non-allies and a missing helper are ignored.
	/// </summary>
	void OnUpgradeButtonClick() {
		if(!IgDatabase.IsUnitAlly(storedUnit.statId) || storedUpgradeHelper == null)
			return;
		
		IgCurrencyConverter.Price _price = IgCurrencyConverter.GetUnitBuyPrice(storedUnit.statId);
		if(_price.price > 0) {
			CurrencyOperations(_price, () => BuyUnitAction(_price));
			return;
		}
		
		_price = storedUpgradeHelper.GetParamUpgradePrice(IgUnitUpgrades.ParamType.Level, 
			storedUpgradeHelper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Level));
		
		if(_price.price > 0) {
			CurrencyOperations(_price, () => UpgradeUnitLevelAction(_price));
			return;
		}
	}
	
	void CurrencyOperations(IgCurrencyConverter.Price _price, Action onDone) {
		// Without enough currency, the lower panels are hidden and the no-money message is shown;
		// closing it shows them again. If the money and gems panel exists, the message's action
		// opens it for that currency and clears IsShow.
		if(!IgCurrencyConverter.CheckCurrency(_price)) {
			
			UIPanel[] panels = new UIPanel[] {downPanel, button_upgrade_panel};
			
			RalreVoManager.SetStatePanels(panels, false, false);
			
			if(IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.isInstantiated) {
				message.ShowMessage(_price.curr, () => {
					IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.i.OnCurrencyClick(_price.curr);
					IsShow = false;
				}, true, () => { RalreVoManager.SetStatePanels(panels, true, false); }, true);
			} else {
				message.ShowMessage(_price.curr, null, true, () => { RalreVoManager.SetStatePanels(panels, true, false); }, true);
			}
			
			return;
		}
		
		// Gem spending needs a confirmation message, and onDone runs only from its confirm action;
		// other currencies run onDone straight away.
		if(_price.curr == IgCurrency.Gems) {
			
			UIPanel[] panels = new UIPanel[] {downPanel, button_upgrade_panel};
			
			RalreVoManager.SetStatePanels(panels, false, false);
			
			message.ShowMessage(confirmGemsTag, () => {
				onDone();
				
				RalreVoManager.SetStatePanels(panels, true, false);
				
			}, true, () => { RalreVoManager.SetStatePanels(panels, true, false); }, true);
			
		} else {
			onDone();
		}
	}
	
	void BuyUnitAction(IgCurrencyConverter.Price _price) {
		// Nothing is charged or recorded unless the profile accepts the purchase.
		if(!IgSingletonClassic<IgPlayerProfile>.i.BuyUnit(storedUnit.statId)) {
			return;
		}
		
		Action onCost = () => IgCurrencyConverter.SpentCurrency(_price, IgReasonForSpending.PurchaseUnit);
		Action onEvent = () => IgGameEvent.Fire(new IgGameEvent.UnitPurchase(){
			unit = storedUnit.statId,
			price = _price
		});
		Action onSave = () => IgSingletonClassic<IgPlayerProfile>.i.Save();
		
		// The coroutine runs charge, event and save in that order, one per frame, then refreshes
		// the panel.
		RadicalRoutine r = RadicalRoutine.Create(
			OnUnitUpgradeCoroutine(storedUnit, storedUpgradeHelper, storedInGame, onCost, onEvent, onSave));
		r.dontSerialize = true;
		r.Run();
	}
	
	void UpgradeUnitLevelAction(IgCurrencyConverter.Price _price) {
		if(!storedUpgradeHelper.UpgradeUnitLevel()) {
			return;
		}
		Action onCost = () => IgCurrencyConverter.SpentCurrency(_price, IgReasonForSpending.UpgradeUnit);
		// Read after UpgradeUnitLevel succeeded, so the event and statistics get the new level.
		int newlevel = storedUpgradeHelper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Level);
		Action onEvent = () => IgGameEvent.Fire(new IgGameEvent.UnitUpgrade(){
			unit = storedUnit.statId,
			price = _price,
			what = IgUnitUpgrades.ParamType.Level.ToString(),
			level = newlevel
		});
		Action onStat = () => IgStatistics.UpgradeUnit(storedUnit.statId, 
			IgUnitUpgrades.ParamType.Level.ToString(), newlevel, storedUnit.GetUpgrades().UnitUpgradeCap, _price);
		Action onSave = () => IgSingletonClassic<IgPlayerProfile>.i.Save();
		RadicalRoutine r = RadicalRoutine.Create(
			OnUnitUpgradeCoroutine(storedUnit, storedUpgradeHelper, storedInGame, onCost, onEvent, onStat, onSave));
		r.dontSerialize = true;
		r.Run();
	}
	
	/// <summary>
	/// Called once the panel has refreshed after a purchase or upgrade, before the panels are shown
	/// again.
	/// </summary>
	public Action onUnitUpgrade;
	
	/// <summary>
	/// Runs a purchase or upgrade with input locked. It hides the upgrade panel, runs each non-null
	/// action one frame apart, rebuilds the unit's ammunition and parameters so the new stats show,
	/// hides the panels, rebuilds rows, price and button, restores the selection's description (or
	/// the unit's), calls onUnitUpgrade, shows the panels and unlocks input.
	/// </summary>
	IEnumerator OnUnitUpgradeCoroutine(IgUnit unit, IgUnitUpgradeHelper helper, bool inGame, params Action[] act) {
		if(UIManager.IsInstantiated) {
			UIManager.instance.LockInput();
		}
		
		yield return null;
		
		RalreVoManager.SetStatePanel(button_upgrade_panel, false, false);

		yield return null;
		
		if(act != null && act.Length > 0) {
			for(int i = 0; i < act.Length; i++) {
				if(act[i] == null) continue;
				act[i]();
				yield return null;
			}
		}
		
		// Ammunition is removed before the parameters are recomputed and applied again afterwards,
		// so the new values include the upgrade.
		storedUnit.RemoveAmmunition();
		storedUnit.UpdateParams();
		storedUnit.ApplyAmmunition();
		
		yield return null;
		
		UIPanel[] panels = new UIPanel[] {updateButtonsPanel, updateInfoPanel, button_upgrade_panel};
		
		// Waits for the three panels to be hidden before rebuilding, so the changes are not seen
		// mid-update.
		yield return RalreVoManager.SetStatePanelsCoroutine(panels, false, false, false);
		
		SetInfoButtons(unit, helper, inGame);
		
		RalreVoManager.SetStatePanel(updateButtonsPanel, false, true);
		
		yield return null;
		
		UpdatePrice(unit, inGame);
		UpdateUpgradeButton(unit, inGame);
		
		RalreVoManager.SetStatePanel(button_upgrade_panel, false, true);
		
		yield return null;
		
		// force null is passed because this coroutine controls the panels itself.
		if(storedButton != null) {
			UpdateInformation(unit, storedButton, inGame, null);
		} else {
			SetUnitInfo(unit, inGame, null);
		}
		
		yield return null;
		
		if(onUnitUpgrade != null)
			onUnitUpgrade();
		
		yield return null;

		yield return RalreVoManager.SetStatePanelsCoroutine(panels, true, false, false);
		
		if(UIManager.IsInstantiated) {
			UIManager.instance.UnlockInput();
		}

	}
	
	//---------------------------------------------------------------------------------
	// Public
	//---------------------------------------------------------------------------------

	public bool IsShow { get; private set; }

	public void Hide(bool immediate) {
		IsShow = false;
		RalreVoManager.SetStatePanels(generalPanels, false, immediate);
	}

	/// <summary>
	/// True only outside the game, for a stored allied unit with a helper whose level upgrade is
	/// below its maximum.
	/// </summary>
	public bool IsCurentUnitUpgradable() {
		return !storedInGame && storedUnit != null && storedUpgradeHelper != null && IgDatabase.IsUnitAlly(storedUnitId)
			&& storedUpgradeHelper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Level) < storedUpgradeHelper.GetParamUpgradeMaxLevel(IgUnitUpgrades.ParamType.Level);
	}

	/// <summary>
	/// Returns the input helper of the first row of type t, or null when there are no rows yet, the
	/// index is out of range (UNIT is -1) or the group is empty.
	/// </summary>
	public RalreVoInputHelper FindInfoButton(InfoButtonType t) {
		int i = (int)t;
		if(buttons == null || buttons.Length <= i || i < 0)
			return null;
		if(buttons[i].Count == 0)
			return null;
		return buttons[i][0].Button;
	}
	
	/// <summary>
	/// Reports which type is selected so a later Show can restore it. A skill row maps to the type
	/// of the parent whose mirror holds it, and anything unmatched gives UNIT.
	/// </summary>
	public InfoButtonType GetPreferedSelection() {
		if(buttons == null || buttons.Length == 0) {
			return InfoButtonType.UNIT;
		}
		if(storedButton == null) {
			return InfoButtonType.UNIT;
		}
		InfoTypeButton typeButton = storedButton as InfoTypeButton;
		if(typeButton != null) {
			return typeButton.type;
		}
		InfoSkillButton skillButton = storedButton as InfoSkillButton;
		if(skillButton == null) {
			return InfoButtonType.UNIT;
		}
		for(int i = 0; i < buttons.Length; i++) {
			if(buttons[i] == null || buttons[i].Count == 0)
				continue;
			List<InfoTypeButton> list = buttons[i];
			for(int k = 0; k < list.Count; k++) {
				if(list[k].mirrors == null || list[k].mirrors.buttons == null || list[k].mirrors.buttons.Count == 0) {
					continue;
				}
				for(int j = 0; j < list[k].mirrors.buttons.Count; j++) {
					if(list[k].mirrors.buttons[j] == storedButton) {
						return list[k].type;
					}
				}
			}
		}
		return InfoButtonType.UNIT;
	}

	public void Show(IgUnit unit, InfoButtonType selection, bool inGame) {
		bool wasShow = IsShow;
		// sameUnit is true when the same unit is shown again. A repeated Show with the same unit,
		// mode and selection returns without changes.
		bool sameUnit = unit != null && storedUnitId == unit.statId;
		
		if(wasShow && sameUnit && inGame == storedInGame) {
			if(storedButton == null && selection == InfoButtonType.UNIT) {
				return;
			} else {
				InfoTypeButton tb = storedButton as InfoTypeButton;
				if(tb != null && tb.type == selection) {
					return;
				}
			}
		}
		
		// The upgrade helper is rebuilt on every Show from the unit's raw parameters and upgrades.
		IsShow = true;
		storedUnit = unit;
		storedUnitId = unit.statId;
		storedUpgradeHelper = new IgUnitUpgradeHelper(unit.parms.raw, unit.GetUpgrades());
		storedInGame = inGame;
		
		if(!wasShow) RalreVoManager.SetStatePanels(generalPanels, true, false);
		
		// When the panel is already visible and a type is requested, the info panel is hidden
		// first; UpdateInformation with force true shows it again.
		if(wasShow && selection != InfoButtonType.UNIT && buttons != null) RalreVoManager.SetStatePanel(updateInfoPanel, false, false);
		
		// Runs after the rows are rebuilt. A requested type selects its first row; if that type
		// has no rows, unit info is shown instead. SetUnitInfo gets force true on a first show and
		// false when the panel was already up.
		Action onShow = () => {
			if(selection == InfoButtonType.UNIT) {
				SetUnitInfo(unit, inGame, !wasShow);
			} else if(buttons != null && buttons[(int)selection].Count > 0) {
				if(storedButton != null) {
					storedButton.Tap = false;
				}
				storedButton = buttons[(int)selection][0];
				storedButton.Tap = true;
				
				if(unitButton != null)
					unitButton.Tap = false;
							
				UpdateInformation(storedUnit, buttons[(int)selection][0], storedInGame, true);
			} else {
				SetUnitInfo(unit, inGame, !wasShow);
			}
		};
		
		// Runs when the button panel has finished showing, so the scroll targets the final row
		// position.
		Action onShown = () => {
			if(storedButton != null) {
				scrollList.ScrollToItem(storedButton.container, scrollList.positionEaseDuration);
			}
		};
		
		// Rows are rebuilt at once on a first show or for the same unit; switching units while
		// visible hides the button panel first.
		UpdateInfoButtons(storedUnit, storedUpgradeHelper, storedInGame, 
			onShow, onShown, !wasShow || sameUnit);
		
		UpdatePrice(storedUnit, storedInGame);
		UpdateUpgradeButton(storedUnit, storedInGame);
		
		IgGuideDialog.ShowUnitInfoUpgrade(this);
	}
	
	//---------------------------------------------------------------------------------
	// Description
	//---------------------------------------------------------------------------------
	
	public static IgLocalizationTag GetButtonNameTag(string name) {
		// Upper-cases the name after the prefix, so "health" becomes NAME_HEALTH.
		return new IgLocalizationTag("NAME_" + name.ToUpper());
	}
	
	public static IgLocalizationTag GetButtonNameEffectTag(string id) {
		return new IgLocalizationTag("NAME_EFFECT_" + id.ToUpper());
	}
	
	public static IgLocalizationTag GetButtonDescTag(string name) {
		return new IgLocalizationTag("DESC_" + name.ToUpper());
	}
	
	/// <summary>
	/// Area, Line, Custom and Square zones get their own id, such as S_SPLASHDAMAGE_ZONE_LINE for
	/// Line; every other zone uses plain S_SPLASHDAMAGE.
	/// </summary>
	public static string GetSplashDamageId(IgSkill.Zone zone) {
		if(zone == IgSkill.Zone.Area || zone == IgSkill.Zone.Line || 
			zone == IgSkill.Zone.Custom || zone == IgSkill.Zone.Square) {
			return InfoButtonSkill.S_SPLASHDAMAGE.ToString() + "_ZONE_" + zone.ToString().ToUpper();
		}
		return InfoButtonSkill.S_SPLASHDAMAGE.ToString();
	}
	
	/// <summary>
	/// Lists every localization tag the panel can show, with the text component that would display
	/// it. It yields nested enumerators and bare tags alongside IgLocalizationTagInfo, so its
	/// consumer must accept each kind. It yields nothing when usedUnits is null.
	/// </summary>
	[LocalizationTag]
	IEnumerator LocalizationTags() {
		if(LocalizationTag.usedUnits == null)
			yield break;
		
		yield return new IgLocalizationTagInfo(IgLocTag.NAME_DEAD, desc_title);
		yield return new IgLocalizationTagInfo(IgLocTag.DESC_DEAD);
		yield return new IgLocalizationTagInfo(GetButtonNameTag(InfoButtonType.DEAD.ToString()), desc_title);
		yield return new IgLocalizationTagInfo(GetButtonDescTag(InfoButtonType.DEAD.ToString()));
		yield return new IgLocalizationTagInfo(upgradeTag, button_upgrade_text);
		yield return new IgLocalizationTagInfo(hireTag, button_upgrade_text);
		
		// Template rows are initialised from the prefabs only to supply their text components as
		// targets; they are never added to the scroll list.
		InfoTypeButton bigButton = new InfoTypeButton();
		bigButton.Initialization(prefabButtonBig);
		InfoSkillButton smallButton = new InfoSkillButton();
		smallButton.Initialization(prefabButtonSmall);
		
		foreach(string statId in LocalizationTag.usedUnits) {
			// A temporary unit is created for each used stat id, walked in both menu and in-game
			// modes, then destroyed.
			IgUnit u = IgUnit.CreateTempUnit(statId);
			// Name, Desc
			yield return new IgLocalizationTagInfo(IgUnit.GetNameTag(statId), desc_title);
			yield return new IgLocalizationTagInfo(IgUnit.GetDescriptionTag(statId));
			// Make buttons
			yield return GetUnitLocalizationTags(u, false, bigButton, smallButton);
			yield return GetUnitLocalizationTags(u, true, bigButton, smallButton);
			// Destroy
			DestroyImmediate(u.gameObject);
		}

		// Only skills the database marks as needing effect tags are instantiated, computed in full
		// and reported.
		foreach(IgDatabase.Skill skill in IgSingletonClassic<IgDatabase>.i.Skills()) {
			if(!IgSingletonClassic<IgDatabase>.i.SkillNeedEffectTags(skill))
				continue;
			IgSkill skillInst = IgSkill.CreateSkill(skill, IgSkill.Type.World, null, null);
			skillInst.CalculateParametersFull();
			yield return GetButtonNameEffectTag(skill.id);
			yield return IgSkillDescription.GetEffectLocalizationTag(skillInst);
		}
	}
	
	/// <summary>
	/// Uses GetInfoButtonIds, so the tags match the rows a unit would really get in that mode.
	/// </summary>
	IEnumerator GetUnitLocalizationTags(IgUnit u, bool inGame, 
		InfoTypeButton bigButton, InfoSkillButton smallButton) 
	{
		for(int i = 0; i < ibtMax; i++) {
			string[] ids;
			GetInfoButtonIds(u, (InfoButtonType)i, inGame, out ids);
			if(ids == null) continue;
			foreach(string id in ids) {
				InfoButtonType btnType = (InfoButtonType)i;
				IgLocalizationTag tag = InfoTypeButton.GetTextTag(btnType, u, id);
				yield return new IgLocalizationTagInfo(tag, bigButton.text);
				yield return new IgLocalizationTagInfo(tag, desc_title);
				// RANGE adds its base description plus, for each weapon ammunition source of the
				// unit, a format table matching the range lines built at runtime.
				if(btnType == InfoButtonType.RANGE) {
					IgLocalizationTag mainTag = GetButtonDescTag(id);
					yield return new IgLocalizationTagInfo(mainTag);
					IgDatabase.AmmunitionSource[] asos = IgSingletonClassic<IgDatabase>.instance.FindAmmunitionSourcesToUnit(u.statId, 
						IgDatabase.Ammunition.AmmunitionType.WEAPON);
					if(asos != null) {
						foreach(IgDatabase.AmmunitionSource ams in asos) {
							Hashtable mainHashtable = MakeAmmunitionRangeParameters(ams.id, mainTag.tag);
							if(mainHashtable != null) {
								yield return new IgLocalizationTagInfo(mainTag, IgLocalizationTagMode.FormatTable, 
									mainHashtable);
							}
						}
					}
				} else {
					switch(btnType) {
					case InfoButtonType.DAMAGE:
						yield return GetSkillLocalizationTags(u, u.parms.primary, smallButton);
						break;
					case InfoButtonType.SA:
						yield return GetSkillLocalizationTags(u, u.parms.secondaryA, smallButton);
						break;
					case InfoButtonType.SB:
						yield return GetSkillLocalizationTags(u, u.parms.secondaryB, smallButton);
						break;
					default:
						yield return new IgLocalizationTagInfo(GetButtonDescTag(id));
						break;
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Builds a throwaway mirror with no prefab, no click handler and no helper, then reports each
	/// element's tag against the small row's label.
	/// </summary>
	private static IEnumerator GetSkillLocalizationTags(IgUnit u, IgSkill skill, InfoSkillButton smallButton) {
		InfoSkillMirror mirror = new InfoSkillMirror();
		mirror.Create(smallButton.container.gameObject, null, u, null, skill, false);
		foreach(InfoSkillMirror.MirrorElement element in mirror.GetElements()) {
			yield return new IgLocalizationTagInfo(element.tag, smallButton.text);
			yield return new IgLocalizationTagInfo(element.tag, smallButton.text);
		}
	}
	
	/// <summary>
	/// Builds a nested format table for a range description. Its "f" is a quoted format string, "0"
	/// is the main tag, and "1" to "n" are nested tables holding the DESC_RANGE_UP tag, the
	/// ammunition name tag and the quoted range value. With two positive range_change skills the
	/// format is "{0}\n{1}\n{2}". Returns null for missing or internal ammunition, no skills, or no
	/// positive range_change.
	/// </summary>
	private static Hashtable MakeAmmunitionRangeParameters(string id, string mainTag) {
		IgDatabase.Ammunition a = IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(id);
		if(a == null || a.internal_use) {
			return null;
		}
		IgDatabase.Skill[] ss = a.skill;
		if(ss == null) {
			return null;
		}

		string format = "{0}";
		int count = 0;
		Hashtable mainHashtable = new Hashtable();

		foreach(IgDatabase.Skill s in ss) {
			if(s.range_change <= 0)
				continue;

			count++;
			format += "\n{" + count + "}";

			Hashtable nested = new Hashtable();
			nested["f"] = IgLocTag.DESC_RANGE_UP.tag;
			nested["0"] = IgDatabase.GetAmmunitionNameTag(a.id).tag;
			nested["1"] = '"' + s.range_change.ToString() + '"';

			mainHashtable[count.ToString()] = nested;

		}

		if(count == 0) {
			return null;
		}

		mainHashtable["f"] = '"' + format + '"';
		mainHashtable["0"] = mainTag;

		return mainHashtable;
	}
	
	/// <summary>
	/// Empty keys or key never match; otherwise a case-insensitive substring test.
	/// </summary>
	private static bool CheckKey(string keys, string key) {
		if(string.IsNullOrEmpty(keys) || string.IsNullOrEmpty(key))
			return false;
		return keys.ToUpper().Contains(key.ToUpper());
	}
	
	/// <summary>
	/// Base of the row types. Create instantiates a prefab, passes it to Initialization, and on
	/// success wires the click, records the untapped state and the green bar height, and returns
	/// the list item container.
	/// </summary>
	[ComponentsAllToGet]
	public abstract class InfoButton : IgPrefabClassConstructor {
		/// <summary>
		/// -1 while the row has no container or is not in a scroll list.
		/// </summary>
		public int Index {
			get {
				return container == null || container.GetScrollList() == null ? -1 : container.Index;
			}
		}
		
		[ComponentNotToGet] public UIListItemContainer container;
		protected IgAutoSetupIcon icon;
		public IgLocalized text;
		protected PackedSprite corner;
		// arrows
		protected SimpleSprite green;
		/// <summary>
		/// Full green bar height, saved in Create so SetGreen can restore it after collapsing the
		/// bar to 0.
		/// </summary>
		protected float greenHeight;
		protected PackedSprite arrowcap;
		protected SpriteText count;
		protected SpriteText count_up;
		protected RalreVoInputHelper button;
		
		public RalreVoInputHelper Button {
			get { return button; }
		}
		
		Action<InfoButton> onClick;
		public string Id { get; protected set; }
		public string tag { get { return text.tag; } }
		/// <summary>
		/// levels[0] is the current level and levels[1] the maximum; both stay 0 when there is
		/// nothing to upgrade.
		/// </summary>
		protected int[] levels = new int[2];
		public int MaxLevel {
			get { return levels[1]; }
		}
		public int CurLevel {
			get { return levels[0]; }
		}
		
		public UIListItemContainer Create(GameObject prefab, Action<InfoButton> _onClick) {
			GameObject o = Instantiate(prefab) as GameObject;
			// On failure null is returned before the click is wired, so the caller receives no
			// container.
			if(!Initialization(o)) {
				return null;
			}
			
			button.Clicked += OnClick;
			button.Tap = false;
			onClick = _onClick;
			greenHeight = green.height;
			
			container = o.GetComponentIfExist<UIListItemContainer>();

			return container;
		}
		
		void OnClick() {
			if(onClick != null) {
				onClick(this);
			}
		}
		
		protected void SetGreen(bool hide) {
			if(hide) {
				green.SetSize(green.width, 0f);
			} else {
				green.SetSize(green.width, greenHeight);
			}
		}
		
		/// <summary>
		/// 0 shows no arrow, 1 an up arrow, -1 the same arrow flipped vertically; any other value
		/// leaves the arrow unchanged.
		/// </summary>
		protected void SetArrowCap(int s) {
			switch(s) {
			case 0:
				arrowcap.SetState("empty");
				break;
			case 1:
				arrowcap.SetState("up");
				arrowcap.mirrorY = false;
				arrowcap.UpdateUVs();
				break;
			case -1:
				arrowcap.SetState("up");
				arrowcap.mirrorY = true;
				arrowcap.UpdateUVs();
				break;
			}
		}

		public bool Tap {
			get { return button.Tap; }
			set { button.Tap = value; }
		}

	}
	
	/// <summary>
	/// Row for one InfoButtonType. It optionally owns an InfoSkillMirror holding the skill rows
	/// shown beneath it.
	/// </summary>
	[ComponentsAllToGet]
	public class InfoTypeButton : InfoButton {
		public InfoButtonType type { get; private set; }

		public InfoSkillMirror mirrors;
		
		/// <summary>
		/// Icon and label are reset only when the id changes; value, levels and corner are
		/// refreshed on every call.
		/// </summary>
		public void SetInfo(IgUnit unit, IgUnitUpgradeHelper helper, InfoButtonType t, string id, bool inGame) {
			bool bNewS = id != Id;
			Id = id;
			type = t;
			
			if(bNewS) 
				SetupIcon(t, id);
			
			if(bNewS)
				SetupText(t, unit, id);
			
			SetCount(unit, helper, t, id, inGame);
			
			CalculateLevels(unit, helper, t, inGame);
			
			// The corner shows enabled only when there are skill rows to expand.
			corner.SetState(mirrors == null || mirrors.Count == 0 ? "disabled" : "enabled");
		}
		
		/// <summary>
		/// Gives zero levels in game, for non-allies, for unbought units, and for types without an
		/// upgrade parameter (EFFECT, RANGE, MOVECOST, DEAD); otherwise it reads the current and
		/// maximum level from the helper.
		/// </summary>
		void CalculateLevels(IgUnit unit, IgUnitUpgradeHelper helper, InfoButtonType t, bool inGame) {
			bool ally = IgDatabase.IsUnitAlly(unit.statId);
			bool wasBuy = IgSingletonClassic<IgPlayerProfile>.i.UnitWasBuy(unit.statId);
			
			if(inGame || !ally || !wasBuy) {
				levels = new int[2];
				return;
			}
			
			IgUnitUpgrades.ParamType paramType = IgUnitUpgrades.ParamType.None;
			switch(t) {
			case InfoButtonType.AP:
				paramType = IgUnitUpgrades.ParamType.Ap;
				break;
			case InfoButtonType.ARMOR:
				paramType = IgUnitUpgrades.ParamType.Armor;
				break;
			case InfoButtonType.DAMAGE:
				paramType = IgUnitUpgrades.ParamType.Damage;
				break;
			case InfoButtonType.HEALTH:
				paramType = IgUnitUpgrades.ParamType.Health;
				break;
			case InfoButtonType.SA:
				paramType = IgUnitUpgrades.ParamType.SecondaryA;
				break;
			case InfoButtonType.SB:
				paramType = IgUnitUpgrades.ParamType.SecondaryB;
				break;
			case InfoButtonType.EFFECT:
			default:
				levels = new int[2];
				return;
			}
			levels = new int[2]{
				helper.GetParamUpgradeLevel(paramType),
				helper.GetParamUpgradeMaxLevel(paramType)
			};
		}
		
		void SetupIcon(InfoButtonType t, string id) {
			switch(t) {
			case InfoButtonType.HEALTH:
			case InfoButtonType.ARMOR:
			case InfoButtonType.DAMAGE:
			case InfoButtonType.RANGE:
			case InfoButtonType.AP:
			case InfoButtonType.MOVECOST:
			case InfoButtonType.DEAD:
				icon.SetupIcon(t.ToString());
				break;
			case InfoButtonType.SA:
			case InfoButtonType.SB:
				icon.SetupIcon(id);
				break;
			case InfoButtonType.EFFECT:
				icon.SetupIcon("EFFECT_" + id);
				break;
			default:
				icon.SetupEmptyIcon();
				break;
			}
		}
		
		void SetupText(InfoButtonType t, IgUnit unit, string id) {
			text.Localize(GetTextTag(t, unit, id));
		}
		
		public static IgLocalizationTag GetTextTag(InfoButtonType t, IgUnit unit, string id) {
			switch(t) {
			case InfoButtonType.SA:
				return IgSkillDescription.GetSkillNameTag(unit.parms.secondaryA);
			case InfoButtonType.SB:
				return IgSkillDescription.GetSkillNameTag(unit.parms.secondaryB);
			case InfoButtonType.EFFECT:
				return GetButtonNameEffectTag(id);
			case InfoButtonType.DAMAGE:
				return IgSkillDescription.GetSkillNameTag(unit.parms.primary);
			default:
				return GetButtonNameTag(t.ToString());
			}
		}
		
		/// <summary>
		/// Computes up, the base or maximum value, and mainCount, the current value in game or the
		/// upgrade bonus in the menu, then draws them. In game, health 7 of 10 shows "7 / 10". For
		/// a bought ally with maxHealth 10 and a bonus of 2, it shows "10", "12" in the up field,
		/// the green bar and an up arrow; a negative bonus flips the arrow.
		/// </summary>
		void SetCount(IgUnit unit, IgUnitUpgradeHelper helper, InfoButtonType t, string id, bool inGame) {
			bool ally = IgDatabase.IsUnitAlly(unit.statId);
			bool wasBuy = IgSingletonClassic<IgPlayerProfile>.i.UnitWasBuy(unit.statId);
			int mainCount = 0;
			int up = 0;
			
			switch(t) {
			case InfoButtonType.AP:
				if(inGame || !ally || !wasBuy) {
					mainCount = unit.ap;
				} else if(helper.IsParamUpgadable(IgUnitUpgrades.ParamType.Ap)){
					mainCount = helper.GetPrimaryBonus(IgUnitUpgrades.ParamType.Ap);
				} else {
					mainCount = 0;
				}
				up = unit.maxAp;
				break;
			case InfoButtonType.ARMOR:
				if(inGame || !ally || !wasBuy) {
					mainCount = unit.actualArmor;
				} else if(helper.IsParamUpgadable(IgUnitUpgrades.ParamType.Armor)) {
					mainCount = helper.GetPrimaryBonus(IgUnitUpgrades.ParamType.Armor);
				} else {
					mainCount = 0;
				}
				up = unit.maxArmor;
				break;
			case InfoButtonType.DAMAGE:
				// No value is shown when the primary skill is missing or deals no damage.
				if(unit.parms.primary == null || unit.parms.primary.actualTargetDamage == 0) {
					// Hide green and count
					HideGreenAndCount();
					return;
				}
				up = unit.parms.primary.actualTargetDamage;
				if(inGame || !ally || !wasBuy) {
					mainCount = up;
				} else if(helper.IsParamUpgadable(IgUnitUpgrades.ParamType.Damage)) {
					mainCount = helper.GetPrimaryBonus(IgUnitUpgrades.ParamType.Damage);
				} else {
					mainCount = 0;
				}
				break;
			case InfoButtonType.HEALTH:
				if(inGame || !ally || !wasBuy) {
					mainCount = unit.health;
				} else if(helper.IsParamUpgadable(IgUnitUpgrades.ParamType.Health)) {
					mainCount = helper.GetPrimaryBonus(IgUnitUpgrades.ParamType.Health);
				} else {
					mainCount = 0;
				}
				up = unit.maxHealth;
				break;
			case InfoButtonType.MOVECOST:
				// Stationary units and a move cost of 0 show 0.
				up = unit.moveCost == 0 || unit.parms.raw.stationary ? 0 : unit.moveCost;
				if(inGame || !ally || !wasBuy) {
					mainCount = up;
				} else {
					mainCount = 0;
				}
				// A move cost whose size exceeds miracle_constant is shown as "-" with no bar or
				// arrow.
				if(Mathf.Abs(up) > IgUnitInfo.miracle_constant) {
					HideGreenAndCount();
					count.Text = "-";
					return;
				}
				break;
			case InfoButtonType.RANGE:
				if(unit.parms.primary == null) {
					HideGreenAndCount();
					return;
				}
				up = unit.parms.primary.range;
				if(inGame || !ally || !wasBuy) {
					mainCount = up;
				} else {
					mainCount = 0;
				}
				break;
			case InfoButtonType.SA:
			case InfoButtonType.SB:
				if(inGame || !ally || !wasBuy) {
					HideGreenAndCount();
					return;
				}
				
				// Secondary skills show their 1-based next level: level 2 of 4 shows "3", and "4"
				// in the up field when upgradable. At max level, and in game, for non-allies or
				// unbought units, nothing is shown.
				IgUnitUpgrades.ParamType paramType = t == InfoButtonType.SA ? IgUnitUpgrades.ParamType.SecondaryA : IgUnitUpgrades.ParamType.SecondaryB;
				up = helper.GetParamUpgradeLevel(paramType);
				int max = helper.GetParamUpgradeMaxLevel(paramType);
				if(up == max) {
					HideGreenAndCount();
					return;
				}
				if(helper.IsParamUpgadable(paramType)) {
					mainCount = 1;
				} else {
					mainCount = 0;
				}
				up++;
				break;
			case InfoButtonType.EFFECT:
			case InfoButtonType.DEAD:
			default:
				// Hide green and count
				HideGreenAndCount();
				return;
			}
			
			if(inGame || !ally || !wasBuy) {
				count_up.Text = string.Empty;
				SetGreen(true);
				SetArrowCap(0);
				// In game only DAMAGE, MOVECOST and RANGE show a single number and the rest show
				// "current / max"; in the menu for unbought or non-allied units, !inGame always
				// gives the single number.
				if(t == InfoButtonType.DAMAGE || t == InfoButtonType.MOVECOST || t == InfoButtonType.RANGE || !inGame) {
					count.Text = up.ToString();
				} else {
					count.Text = mainCount.ToString() + " / " + up.ToString();
				}
			} else {
				// Menu view for bought allies: base value, the value after the bonus in the up
				// field, and an arrow only when the bonus is non-zero.
				count.Text = up.ToString();
				count_up.Text = mainCount == 0 ? string.Empty : (up + mainCount).ToString();
				SetGreen(mainCount == 0);
				if(mainCount == 0) {
					SetArrowCap(0);
				} else {
					SetArrowCap(mainCount > 0 ? 1 :-1);
				}
			}
		}
		
		void HideGreenAndCount() {
			// Hide green
			SetGreen(true);
			SetArrowCap(0);
			count_up.Text = string.Empty;
			count.Text = string.Empty;
		}
	}
	
	/// <summary>
	/// Skill detail row under a type row, filled entirely from one MirrorElement.
	/// </summary>
	[ComponentsAllToGet]
	public class InfoSkillButton : InfoButton {
		public InfoButtonSkill type { get; private set; }
		
		public void SetInfo(InfoSkillMirror.MirrorElement element) {
			type = element.type;
			Id = element.id;
			levels = element.levels;
			
			// A count of 0 is left blank.
			if(element.count.HasValue && element.count.Value != 0) {
				count.Text = element.count.Value.ToString();
			} else {
				count.Text = string.Empty;
			}
			
			// The up value is hidden only for a 0 to 1 pair. An element with count 0 and count_up
			// 1, such as armor piercing gained on upgrade, shows no numbers, only the green bar
			// and an up arrow.
			if(element.count_up.HasValue && (!element.count.HasValue || element.count.Value != 0 || element.count_up.Value != 1)) {
				count_up.Text = element.count_up.Value.ToString();
			} else {
				count_up.Text = string.Empty;
			}
			
			// Nullable equality: no change is shown when there is no next value or it equals the
			// current one.
			bool clear = !element.count_up.HasValue || element.count == element.count_up;
			
			SetGreen(clear);
			
			if(clear || !element.count.HasValue) {
				SetArrowCap(0);
			} else {
				SetArrowCap(element.count.Value < element.count_up.Value ? 1 : -1);
			}
			
			text.Localize(element.tag);
			
			// Only child-skill rows get an icon, with the EFFECT_ prefix for continuous skills.
			if(type != InfoButtonSkill.S_CHILDSKILL) {
				icon.SetupEmptyIcon();
			} else if(!element.effectIcon) {
				icon.SetupIcon(Id);
			} else {
				icon.SetupIcon("EFFECT_" + Id);
			}
		}
	}
	
	/// <summary>
	/// Holds the computed detail elements of one skill, and while expanded the rows that show them,
	/// inserted directly under the parent row. Create computes the elements, Show and Hide insert
	/// and remove the rows, and Update recomputes while keeping the expanded state.
	/// </summary>
	public class InfoSkillMirror {
		
		/// <summary>
		/// count is the current value and count_up the value after the next upgrade; null means the
		/// number is not shown. levels holds the current and maximum upgrade steps that affect this
		/// property.
		/// </summary>
		public class MirrorElement {
			public MirrorElement() {
			}
			public MirrorElement(IgLocalizationTag _tag, InfoButtonSkill _type, int? _count, int? _count_up) {
				// The id defaults to the type name; child skills and splash zones overwrite it.
				id = _type.ToString();
				tag = _tag;
				type = _type;
				count = _count;
				count_up = _count_up;
			}
			
			public IgLocalizationTag tag;
			public InfoButtonSkill type;
			public string id;
			public bool effectIcon = false;
			
			public int? count;
			public int? count_up;
			
			public int[] levels = new int[2];
		}

		public List<InfoSkillButton> buttons;
		List<MirrorElement> elements;

		GameObject prefab;
		Action<InfoButton> onClick;
		
		public int Count { 
			get {
				if(elements == null) return 0;
				return elements.Count;
			}
		}
		
		public bool IsShow { get; private set; }
		
		/// <summary>
		/// Does nothing with no elements or when already expanded. Rows are inserted one after
		/// another after the parent, so a parent at index 4 with three elements gets rows at 5, 6
		/// and 7, then each row is filled from its element.
		/// </summary>
		public void Show(InfoButton parent) {
			if(elements == null || elements.Count == 0) {
				return;
			}
			
			if(IsShow) {
				return;
			}
			
			IsShow = true;
			
			UIScrollList list = parent.container.GetScrollList();
			int idx = parent.Index;
			
			if(buttons == null) {
				buttons = new List<InfoSkillButton>();
			}

			if(buttons.Count > elements.Count) {
				for(int i = buttons.Count - 1; i >= elements.Count; i--) {
					InfoSkillButton b = buttons[i];
					buttons.RemoveAt(i);
					
					list.RemoveItem(b.container, false);

					IgSingletonMonoBehaviour<RalreVoManager>.i.DestroyGameObject(b.container.gameObject);
				}
			} else {
				for(int i = buttons.Count; i < elements.Count; i++) {
					InfoSkillButton button = new InfoSkillButton();
					UIListItemContainer container = button.Create(prefab, onClick);

					list.InsertItem(container, idx + 1);
					idx++;
					
					buttons.Add(button);
				}
			}
			
			for(int i = 0; i < buttons.Count; i++) {
				buttons[i].SetInfo(elements[i]);
			}
		}
		
		/// <summary>
		/// Removes and destroys the rows from last to first, then empties the list so the next Show
		/// creates fresh rows.
		/// </summary>
		public void Hide(InfoButton parent) {
			if(buttons == null || buttons.Count == 0) {
				return;
			}
			
			if(!IsShow) {
				return;
			}
			
			IsShow = false;

			UIScrollList list = parent.container.GetScrollList();
			
			for(int i = buttons.Count-1; i >= 0; i--) {
				InfoSkillButton b = buttons[i];

				list.RemoveItem(b.container, false);

				IgSingletonMonoBehaviour<RalreVoManager>.i.DestroyGameObject(b.container.gameObject);
			}

			buttons.Clear();
		}
		
		/// <summary>
		/// Collapses, recomputes elements and levels, and expands again only if the rows were open,
		/// so open rows show the new values.
		/// </summary>
		public void Update(InfoButton parent, GameObject _prefab, Action<InfoButton> _onClick,
			IgUnit unit, IgUnitUpgradeHelper helper, IgSkill skill, bool inGame)
		{
			bool wasShow = IsShow;

			if(wasShow) {
				Hide(parent);
			}
			
			Create(_prefab, _onClick, unit, helper, skill, inGame);
			SetLevels(unit, helper, skill, inGame);
			
			if(wasShow) {
				Show(parent);
			}

		}
		
		public List<MirrorElement> GetElements() {
			return elements;
		}
		
		/// <summary>
		/// Builds the elements for a skill. In the menu, for a bought ally whose parameter can be
		/// upgraded, a copy of the skill with the next upgrades applied (sktoget) gives each next
		/// value, and a next value equal to the current one becomes null. Each property adds an
		/// element only when it has something to show, and the list is sorted by InfoButtonSkill
		/// order at the end.
		/// </summary>
		public void Create(GameObject _prefab, Action<InfoButton> _onClick,
			IgUnit unit, IgUnitUpgradeHelper helper, IgSkill skill, bool inGame, bool nonPrimary = false) {
			// Save prefab data
			IsShow = false;
			prefab = _prefab;
			onClick = _onClick;
			
			bool ally = IgDatabase.IsUnitAlly(unit.statId);
			bool wasBuy = IgSingletonClassic<IgPlayerProfile>.i.UnitWasBuy(unit.statId);
			elements = new List<MirrorElement>();
			
			
			// Which upgrade parameter this skill belongs to is decided by identity with the unit's
			// secondary skills; anything else counts as Damage, the primary.
			IgUnitUpgrades.ParamType upgradeType = IgUnitUpgrades.ParamType.Damage;
			if(unit.parms.secondaryA == skill) {
				upgradeType = IgUnitUpgrades.ParamType.SecondaryA;
			}
			if(unit.parms.secondaryB == skill) {
				upgradeType = IgUnitUpgrades.ParamType.SecondaryB;
			}
			
			// Child rows come from onAttack when it is set, and from onKill otherwise.
			IgSkill[] children = skill.onAttack ?? skill.onKill;
			if(children != null) {
				
				for(int i = 0; i < children.Length; i++) {
					// X is available?
					IgSkill ch = children[i];
					if(ch.isBlocked || ch.raw.blockUnitInfoSkill)
						continue;
					
					MirrorElement element = new MirrorElement();
					elements.Add(element);
					
					element.type = InfoButtonSkill.S_CHILDSKILL;
					element.effectIcon = ch.isContinuous;
					element.tag = GetButtonNameTag(ch.id);
					element.id = ch.id;
					
					// Child rows get numbers only in the menu, for bought allies below max level:
					// count is the 1-based next level and count_up the level after it when
					// upgradable. Level 0 of 3 gives 1 and 2.
					if(inGame || !ally || !wasBuy)
						continue;
					
					int now = helper.GetSecondaryUpgradeLevel(ch.id);
					int max = helper.GetSecondaryUpgradeMaxLevel(ch.id);
					
					if(now >= max)
						continue;
					
					element.count = now + 1;
					if(helper.IsParamUpgadable(upgradeType)) {
						element.count_up = element.count+1;
					}
				}
			}
			
			IgSkill sktoget = (inGame || !ally || !helper.IsParamUpgadable(upgradeType) || !wasBuy) ? null : IgSkill.CreateSkill(skill.raw, skill.type, skill.parent, skill.owner);
			if(sktoget != null) {
				IgUnitParams.UpdateSkill(sktoget, 
					unit.GetNextUpgrades(), 
					unit.parms.specialUpgrades);
			}
			
			// When the skill drops an object with an onEnter skill, damage and splash values are
			// read from that skill instead.
			IgSkill shootEff = skill.dropObject != null && skill.dropObject.onEnter != null ? skill.dropObject.onEnter : null;
			IgSkill shootEff_2 = sktoget != null && shootEff != null ? sktoget.dropObject.onEnter : null;

			int saveValue = 0;
			int? saveValueNext = null;
			
			// Use Cost
			
			saveValue = skill.actualUseCost;
			if(saveValue != 0) {
				
				if(sktoget != null) {
					saveValueNext = sktoget.actualUseCost;
					if(saveValueNext.Value == saveValue)
						saveValueNext = null;
				} else {
					saveValueNext = null;
				}
				
				// The primary skill's use cost has its own row type and tag.
				InfoButtonSkill type = skill.type == IgSkill.Type.Primary ? InfoButtonSkill.S_USECOST_PRIMARY : InfoButtonSkill.S_USECOST;
				
				elements.Add(new MirrorElement(GetButtonNameTag(type.ToString()), type, saveValue, saveValueNext));
			}
			
			// Heal
			
			saveValue = skill.actualTargetDamage;
			if(sktoget != null) {
				saveValueNext = sktoget.actualTargetDamage;
				if(saveValueNext.Value == saveValue)
					saveValueNext = null;
			}
			
			// Negative target damage is shown as healing with the sign flipped, so -3 becomes a
			// heal of 3.
			if(saveValue < 0 || (saveValueNext.HasValue && saveValueNext.Value < 0)) {
				
				if(saveValueNext.HasValue) {
					saveValueNext = -saveValueNext.Value;
				}
				
				elements.Add(new MirrorElement(GetButtonNameTag(InfoButtonSkill.S_HEAL.ToString()), InfoButtonSkill.S_HEAL, -saveValue, saveValueNext));
			}

			IgSkill oneElement = shootEff != null ? shootEff : skill;
			IgSkill oneElement_2 = shootEff_2 != null ? shootEff_2 : sktoget;
			
			// Damage

			saveValue = oneElement.actualTargetDamage;
			if(oneElement_2 != null) {
				saveValueNext = oneElement_2.actualTargetDamage;
				if(saveValueNext.Value == saveValue)
					saveValueNext = null;
			}
			
			if(oneElement.zone != IgSkill.Zone.Custom) {

				// The damage row is skipped for the primary skill unless nonPrimary is set, since
				// the DAMAGE type row already shows that damage.
				if(upgradeType != IgUnitUpgrades.ParamType.Damage || nonPrimary) {
					if(saveValue > 0 || (saveValueNext.HasValue && saveValueNext.Value > 0)) {
						elements.Add(new MirrorElement(GetButtonNameTag(InfoButtonSkill.S_DAMAGE.ToString()), InfoButtonSkill.S_DAMAGE, saveValue, saveValueNext));
					}
				}
			}

			saveValue = oneElement.splash_damage;
			if(oneElement_2 != null) {
				saveValueNext = oneElement_2.splash_damage;
				if(saveValueNext.Value == saveValue)
					saveValueNext = null;
			}
			// Area zones always get a splash row, showing only the label and no current number;
			// the other listed zones show the splash value. The zone-specific id makes the
			// description resolve to DESC_<that id>.
			if(saveValue > 0 || (saveValueNext.HasValue && saveValueNext.Value > 0) || oneElement.zone == IgSkill.Zone.Area) {
				IgSkill.Zone t_zone = oneElement.zone;
				MirrorElement el = null;
				if(t_zone == IgSkill.Zone.Area || t_zone == IgSkill.Zone.Line || t_zone == IgSkill.Zone.Square || t_zone == IgSkill.Zone.Custom) {
					int? count = null;
					if(t_zone != IgSkill.Zone.Area) {
						count = saveValue;
					}
					string zId = GetSplashDamageId(t_zone);
					el = new MirrorElement(GetButtonNameTag(zId),
							InfoButtonSkill.S_SPLASHDAMAGE, count, saveValueNext);
					el.id = zId;
				}
				if(el != null) {
					elements.Add(el);
				}
			}

			// Damage change

			saveValue = IgSkill.EvaluateSkillExpression(unit.parms.primary == null ? skill : unit.parms.primary, skill.targetDamageChange, "target_damage_change");
			if(sktoget != null) {
				saveValueNext = IgSkill.EvaluateSkillExpression(unit.parms.primary == null ? sktoget : unit.parms.primary, sktoget.targetDamageChange, "target_damage_change");
				if(saveValueNext.Value == saveValue)
					saveValueNext = null;
			}
			if(saveValue != 0 || (saveValueNext.HasValue && saveValueNext.Value != 0)) {
				elements.Add(new MirrorElement(GetButtonNameTag(InfoButtonSkill.S_DAMAGECHANGE.ToString()), InfoButtonSkill.S_DAMAGECHANGE, saveValue, saveValueNext));
			}

			if(unit.parms.primary != null) {
				saveValue = IgSkill.EvaluateSkillExpression(unit.parms.primary, skill.raw.use_cost_change, "use_cost_change");
				if(sktoget != null) {
					saveValueNext = IgSkill.EvaluateSkillExpression(unit.parms.primary, sktoget.raw.use_cost_change, "use_cost_change");
					if(saveValueNext.Value == saveValue)
						saveValueNext = null;
				}
				if(saveValue != 0 || (saveValueNext.HasValue && saveValueNext.Value != 0)) {
					elements.Add(new MirrorElement(GetButtonNameTag(InfoButtonSkill.S_DAMAGEUSECOSTCHANGE.ToString()), InfoButtonSkill.S_DAMAGEUSECOSTCHANGE, saveValue, saveValueNext));
				}
			}
			
			// Range rows are only for non-primary skills outside the two custom zones, and only
			// for positive values below miracle_constant.
			if(upgradeType != IgUnitUpgrades.ParamType.Damage && skill.zone != IgSkill.Zone.Custom && skill.zone != IgSkill.Zone.Custom_Single) {
				// Range
				saveValue = skill.range;
				if(sktoget != null) {
					saveValueNext = sktoget.range;
					if(saveValueNext.Value == saveValue)
						saveValueNext = null;
				}
				if(saveValue < IgUnitInfo.miracle_constant) {
					if(saveValue > 0 || (saveValueNext.HasValue && saveValueNext.Value > 0)) {
						elements.Add(new MirrorElement(GetButtonNameTag(InfoButtonSkill.S_RANGE.ToString()), InfoButtonSkill.S_RANGE, saveValue, saveValueNext));
					}
				}
			}
			
			// Cooldown
			saveValue = skill.actualCooldown;
			if(sktoget != null) {
				saveValueNext = sktoget.actualCooldown;
				if(saveValueNext.Value == saveValue)
					saveValueNext = null;
			}
			if(saveValue > 0 || (saveValueNext.HasValue && saveValueNext.Value > 0)) {
				elements.Add(new MirrorElement(GetButtonNameTag(InfoButtonSkill.S_COOLDOWN.ToString()), InfoButtonSkill.S_COOLDOWN, saveValue, saveValueNext));
			}
			
			// Duration
			saveValue = skill.limitedDuration;
			if(sktoget != null) {
				saveValueNext = sktoget.limitedDuration;
				if(saveValueNext.Value == saveValue)
					saveValueNext = null;
			}
			if(saveValue > 0 || (saveValueNext.HasValue && saveValueNext.Value > 0)) {
				elements.Add(new MirrorElement(GetButtonNameTag(InfoButtonSkill.S_DURATION.ToString()), InfoButtonSkill.S_DURATION, saveValue, saveValueNext));
			}
			
			// Ignore armor
			if(skill.ignore_armor || (sktoget != null && sktoget.ignore_armor)) {
				// Ignore armor is listed only when the current or upgraded skill deals damage;
				// gaining it on upgrade gives the 0 to 1 pair, and already having it gives no
				// numbers.
				if(((sktoget == null && skill.actualTargetDamage != 0 || sktoget != null && sktoget.actualTargetDamage != 0))) {
					if(!skill.ignore_armor && sktoget != null && sktoget.ignore_armor) {
						elements.Add(new MirrorElement(GetButtonNameTag(InfoButtonSkill.S_IGNOREARMOR.ToString()), 
							InfoButtonSkill.S_IGNOREARMOR, 0, 1));
					} else {
						elements.Add(new MirrorElement(GetButtonNameTag(InfoButtonSkill.S_IGNOREARMOR.ToString()), 
							InfoButtonSkill.S_IGNOREARMOR, null, null));
					}
				}
			}
			
			// Pierce
			saveValue = skill.pierce;
			if(sktoget != null) {
				saveValueNext = sktoget.pierce;
				if(saveValueNext.Value == saveValue)
					saveValueNext = null;
			}
			// Pierce is listed only above 1.
			if(saveValue > 1 || (saveValueNext.HasValue && saveValueNext.Value > 1)) {
				elements.Add(new MirrorElement(GetButtonNameTag(InfoButtonSkill.S_PIERCE.ToString()), 
					InfoButtonSkill.S_PIERCE, saveValue, saveValueNext));
			}
			
			// ArmorAdd
			if(saveValue < 0 || (saveValueNext.HasValue && saveValueNext.Value < 0)) {
				if(saveValueNext.HasValue) {
					saveValueNext = -saveValueNext.Value;
				}
				saveValue = -saveValue;
				elements.Add(new MirrorElement(GetButtonNameTag(InfoButtonSkill.S_ARMORADD.ToString()), 
					InfoButtonSkill.S_ARMORADD, saveValue, saveValueNext));
			}
			
			// Ignore smoke
			if(skill.targetIgnoreSmoke || (sktoget != null && sktoget.targetIgnoreSmoke)) {
				
				InfoButtonSkill t = skill.isResurrect ? InfoButtonSkill.S_IGNORESMOKE_RESURRECT : InfoButtonSkill.S_IGNORESMOKE;
				
				int? from = null;
				int? to = null;
				
				// Gaining ignore-smoke on upgrade gives the 0 to 1 pair; already having it gives
				// no numbers.
				if(!skill.targetIgnoreSmoke && sktoget != null && sktoget.targetIgnoreSmoke) {
					from = 0;
					to = 1;
				}
				
				elements.Add(new MirrorElement(GetButtonNameTag(t.ToString()), 
					t, from, to));
			}
			
			// Move cost change
			saveValue = skill.moveChange;
			if(sktoget != null) {
				saveValueNext = sktoget.moveChange;
				if(saveValueNext.Value == saveValue)
					saveValueNext = null;
			}
			if(saveValue != 0 || (saveValueNext.HasValue && saveValueNext.Value != 0)) {
				
				InfoButtonSkill t = InfoButtonSkill.S_MOVECOSTCHANGE;
				int? main = saveValue;
				
				// A move change larger than miracle_constant in size becomes the immobile row with
				// no numbers.
				if(Mathf.Abs(saveValue) > IgUnitInfo.miracle_constant) {
					t = InfoButtonSkill.S_TEMPORARILY_IMMOBILE;
					main = null;
					saveValueNext = null;
				}
				
				elements.Add(new MirrorElement(GetButtonNameTag(t.ToString()), 
					t, main, saveValueNext));
			}
			
			// Ap change
			IgUnit unitForCalculate = null;
			// The unit is used in the calculation and the row is labelled self only when the skill
			// does not target the side opposite the unit's original side. The maximum change is
			// tried first and the current change used when it is 0; a large change on an
			// enemy-side skill becomes the stun row with no numbers.
			if(!skill.IsTargetSide(IgUnit.OppositeSide(unit.originalSide))) {
				unitForCalculate = unit;
			}
			saveValue = skill.ApChangeMax(unitForCalculate);
			if(saveValue == 0) {
				saveValue = skill.ApChangeCurrent(unitForCalculate);
			}
			if(sktoget != null) {
				saveValueNext = sktoget.ApChangeMax(unitForCalculate);
				if(saveValueNext.Value == 0) {
					saveValueNext = sktoget.ApChangeCurrent(unitForCalculate);
				}
				if(saveValueNext.Value == saveValue)
					saveValueNext = null;
			}
			
			if(saveValue != 0 || (saveValueNext.HasValue && saveValueNext.Value != 0)) {
				int? from = saveValue;
				
				InfoButtonSkill t = InfoButtonSkill.S_APCHANGE_SELF;
				
				if(unitForCalculate == null) {
					t = InfoButtonSkill.S_APCHANGE;
				}
				
				if(t == InfoButtonSkill.S_APCHANGE && Mathf.Abs(saveValue) > IgUnitInfo.miracle_constant) {
					t = InfoButtonSkill.S_APCHANGE_STUN;
					from = null;
					saveValueNext = null;
				}
				
				elements.Add(new MirrorElement(GetButtonNameTag(t.ToString()), t, from, saveValueNext));
			}
			
			// Sorted by enum value, so child-skill rows come first and the rest follow
			// InfoButtonSkill order.
			elements.Sort((MirrorElement x, MirrorElement y) => {
				return (int)x.type - (int)y.type;
			});
		}
		
		/// <summary>
		/// Levels are zero in game, for non-allies, or when the skill has no secondary upgrade
		/// data. Damage and splash rows use the drop object's onEnter skill and its upgrade data
		/// when present, matching where their values came from.
		/// </summary>
		private void SetLevels(IgUnit unit, IgUnitUpgradeHelper helper, IgSkill skill, bool inGame) {
			bool ally = IgDatabase.IsUnitAlly(unit.statId);
			
			if(inGame || !ally) {
				ClearElementsLevels();
				return;
			}
			
			IgDatabase.SecondaryUpgrade su = IgSingletonClassic<IgDatabase>.i.GetSecondaryUpgrade(skill.id);
			
			if(su == null) {
				ClearElementsLevels();
				return;
			}
			
			for(int i = 0; i < elements.Count; i++) {
				IgSkill localSkill = skill;
				IgDatabase.SecondaryUpgrade localSU = su;
				if(elements[i].type == InfoButtonSkill.S_DAMAGE || elements[i].type == InfoButtonSkill.S_SPLASHDAMAGE) {
					if(skill.dropObject != null && skill.dropObject.onEnter != null) {
						localSkill = skill.dropObject.onEnter;
						localSU = IgSingletonClassic<IgDatabase>.i.GetSecondaryUpgrade(localSkill.id);
					}
				}
				SetLevelsForElement(elements[i], helper, localSkill, localSU);
			}
		}
		
		/// <summary>
		/// Child rows take their levels from the helper. Other rows count the upgrade steps that
		/// change their property as the maximum, and those among the first now steps as current.
		/// With steps 0, 2 and 3 changing the property and now = 2, levels are 1 and 3.
		/// </summary>
		private void SetLevelsForElement(MirrorElement element, IgUnitUpgradeHelper helper, IgSkill skill, IgDatabase.SecondaryUpgrade su) {
			if(su == null) {
				element.levels = new int[2];
				return;
			}
			List<IgDatabase.SecondaryUpgrade.Content> c = su.skillupgrades;
			if(c == null) {
				element.levels = new int[2];
				return;
			}
			if(element.type == InfoButtonSkill.S_CHILDSKILL) {
				element.levels = new int[2]{
					helper.GetSecondaryUpgradeLevel(element.id),
					helper.GetSecondaryUpgradeMaxLevel(element.id)};
				return;
			}
			
			int up = 0;
			int max = 0;
			int now = helper.GetSecondaryUpgradeLevel(skill.id);
			for(int i = 0; i < c.Count; i++) {
				if(!IsUpgradableProperty(element.type, c[i]))
					continue;
				max++;
				if(i < now) {
					up++;
				}
			}
			
			
			element.levels = new int[2]{
					up,
					max};
		}
		
		/// <summary>
		/// Decides whether one upgrade step changes the property a row shows. Row types not listed,
		/// such as range, heal or move change, never count.
		/// </summary>
		private bool IsUpgradableProperty(InfoButtonSkill t, IgDatabase.SecondaryUpgrade.Content content) {
			switch(t) {
			case InfoButtonSkill.S_USECOST:
				return content.use_cost != 0;
			case InfoButtonSkill.S_COOLDOWN:
				return content.cooldown != 0;
			case InfoButtonSkill.S_DURATION:
				return content.duration != 0;
			case InfoButtonSkill.S_DAMAGE:
				return content.target_damage != 0;
			case InfoButtonSkill.S_SPLASHDAMAGE:
				return content.splash_damage != 0;
			case InfoButtonSkill.S_PIERCE:
				return content.pierce != 0;
			case InfoButtonSkill.S_IGNOREARMOR:
				return content.ignore_armor;
			case InfoButtonSkill.S_APCHANGE:
			case InfoButtonSkill.S_APCHANGE_SELF:
			case InfoButtonSkill.S_APCHANGE_STUN:
				return !content.ap_change_current.IsBaseExpression() || !content.ap_change_max.IsBaseExpression();
			case InfoButtonSkill.S_DAMAGECHANGE:
				return !content.target_damage_change.IsBaseExpression();
			default:
				return false;
			}
		}
		
		/// <summary>
		/// Zeroes every element's levels so no upgrade progress is shown.
		/// </summary>
		private void ClearElementsLevels() {
			for(int i = 0; i < elements.Count; i++) {
				elements[i].levels = new int[2];
			}
		}
		
		
		
	}
}

/*
 * Drives card targeting in battle: while a card is active it turns the pointer into a Target,
 * draws arrows from the card to targets, and paints candidate and effect areas on the battle
 * preview. EnterTargetMode must come first; it stores the card, resets step state and calls
 * PrepareCardTarget, which asks the card instance for the candidates of the current targeting
 * step. UpdateCursorPos then keeps targetList holding the locked targets plus the one hovered
 * target, notifying the card through OnTargetUpdate. EnterMultiTargetsMode switches to a locking
 * flow in which drags lock or unlock targets per step, and OnValidateStep advances the steps until
 * the last one fires the completion callback. ExitTargetMode tears down arrows, highlights and the
 * target list.
 */
using System;
using System.Collections.Generic;
using EVROLIN;
using EVROLIN.Navigation;
using UnityEngine;
using Unity.Profiling;
using UnityEngine.InputSystem;
using System.Linq;
using GameUI;
using EVROLIN.GameUI;
using UnityEngine.Events;
using UnityEngine.Pool;

namespace CardEngine
{
	public class TargetMode
	{
		/// <summary>
		/// Card currently in target mode; null means target mode is off, and most members key their
		/// behaviour on it.
		/// </summary>
		private CardLogic                                cardLogic = null;
		private Hero                                     cardUser;
		private readonly CollisionManager                collisionManager;
		private readonly Battle.BattleManager            battleManager;
		/// <summary>
		/// Candidates for the current step only; PrepareCardTarget rebuilds them whenever the step
		/// changes.
		/// </summary>
		private          TargetCandidates                targetCandidates;
        /// <summary>
        /// Arrow that follows the pointer in TargetSelection steps; created on the first usable hit
        /// and destroyed when the ray hits nothing usable.
        /// </summary>
        private TargetArrow                              singleTargetArrow;
		/// <summary>
		/// In selection steps this holds the locked targets plus at most one hovered target; in
		/// AllTargets steps it holds every candidate.
		/// </summary>
		private readonly TargetList                      targetList  = new TargetList();
		/// <summary>
		/// Persistent arrows, one per locked target or per AllTargets candidate; each is matched
		/// back to its target with Equals.
		/// </summary>
		private readonly List<TargetArrow>               targetArrows = new List<TargetArrow>();
		/// <summary>
		/// Cell of the last area refresh; feedback is rebuilt only when the hovered cell differs,
		/// and resetting it to invalid forces the next refresh.
		/// </summary>
		private          NavigationNode                  previousCursorCell    = NavigationNode.invalid;
		/// <summary>
		/// Last cell toggled during a drag, so holding the press over one cell toggles its lock
		/// once instead of every frame.
		/// </summary>
		private          NavigationNode                  lastDraggingCell    = NavigationNode.invalid;
		/// <summary>
		/// Preview-side counterpart of the hero, used as the caster in effect previews; null for
		/// non-hero cards.
		/// </summary>
		private          ICharacter                      cardUserMentalRepresentation = null;
		/// <summary>
		/// Characters whose candidate highlight was switched on, so ExitTargetMode can switch each
		/// one off again.
		/// </summary>
		private readonly List<CharacterFeedbackComponent> validTargetEffectsToRemove = new List<CharacterFeedbackComponent>();
		private          bool                            startMultiTargetsSelection = false;
		private          MultiTargetsSelectionPopup      popup = null;
		private          Action                          onAllTargetsSelected = null;
		/// <summary>
		/// Locked targets indexed by step; the LockedTargets getter grows it so the entry for
		/// currentStep always exists when read.
		/// </summary>
		private readonly List<List<Target>>              lockedTargetsPerStep = new List<List<Target>>();
		private          int                             currentStep = 0;

		public TargetMode()
		{
			this.battleManager    = GameManagers.GetManager<Battle.BattleManager>();
			this.collisionManager = GameManagers.GetManager<CollisionManager>();
		}

		public bool IsCardInTargetMode(CardLogic cardLogic)
		{
			return this.cardLogic == cardLogic;
		}

		public bool HasEnoughTarget()
		{
			// Exact equality, not at-least: with a minimum of 2, both one and three targets give
			// false.
			return this.targetCandidates != null && this.targetList.Count == this.targetCandidates.minNumberOfTargetToPick;
		}

		public TargetList GetTargetList()
		{
			return this.targetList;
		}

		public bool IsInTargetMode => this.cardLogic != null;

		public int GetLockedTargetCount()
		{
			// Goes through LockedTargets, so reading the count also creates the current step's
			// empty list if it is missing.
			return this.LockedTargets.Count;
		}

		public void Update()
		{
			if (this.cardLogic != null)
			{
                // In multi-target mode the pointer is polled here, with the press state used as
                // the drag flag; otherwise UpdateCursorPos is left to its public callers.
                if (startMultiTargetsSelection)
                {
                    this.UpdateCursorPos(Pointer.current.position.ReadValue(), Pointer.current.press.isPressed);
                }
                // Every arrow start is re-anchored to the card's current transform each update so
                // the arrows follow the card.
                foreach (TargetArrow ta in this.targetArrows)
                {
                    ta.UpdateCardTransform(this.cardLogic.transform);
                }
                this.singleTargetArrow?.UpdateCardTransform(this.cardLogic.transform);
			}
		}
		
		private static readonly ProfilerMarker markerUpdateCursorPos = new ProfilerMarker("TargetMode.UpdateCursorPos");
		private static readonly ProfilerMarker markerFeedbackArea = new ProfilerMarker("TargetMode.FeedbackArea");
		
		/// <summary>
		/// Resolves the pointer to at most one target per call, preferring a hit character, then a
		/// living character on the hit grid cell, then the cell itself, each kept only if
		/// targetCandidates accepts it. A hit on an object carrying CardLogic counts as no hit, so
		/// the arrow is removed while hovering a card.
		/// </summary>
		public void UpdateCursorPos(Vector2 cursorPos, bool isDragging)
		{
			using (markerUpdateCursorPos.Auto())
			{
				bool forceValidate = false;
				// Only TargetSelection steps aim with the pointer; for other target types
				// forceValidate stays false and the call does nothing.
				if (this.IsInTargetMode && this.CurrentCardTarget.GetTargetType() == CardTarget.TargetType.TargetSelection)
				{
					// The screen point gets the near clip plane as its depth before the camera
					// builds the ray.
					Vector3 vector3 = cursorPos;
					vector3.z = Camera.main.nearClipPlane;
					var ray = Camera.main.ScreenPointToRay(vector3);
					bool removeArrow = true;
					EVROLIN.Navigation.NavigationNode hoveredCellNode = EVROLIN.Navigation.NavigationNode.invalid;
					// Do not necessarily aim at a character: the cell targeted is maybe an empty one
					Target lastOrUseTarget = null;
                    if (this.collisionManager.SelectionRaycast(ray, out SelectableObject selectable, out Vector3 hitPos) &&
					    !selectable.TryGetComponent(out CardLogic hoveredCardLogic))
					{
						removeArrow = false;
                        // We are now actually aiming at something
                        if (this.singleTargetArrow == null)
                        {
							TargetArrow source = null;
							// A chained step starts its arrow at the single target locked in the
							// previous step instead of at the card; on step 0, or with zero or
							// several locked targets, it logs an error and the arrow starts at the
							// card.
							if (this.CurrentTargetingStep.startTargetArrowFromPreviousStepTarget)
							{
								if (this.currentStep > 0)
								{
									var previousSteplockedTargets = this.lockedTargetsPerStep[this.currentStep - 1];
									if (previousSteplockedTargets.Count == 1)
									{
										var sourceTarget = previousSteplockedTargets[0];
										source = this.targetArrows.Find(ta => ta.target.Equals(sourceTarget));
										if (source == null)
											Debug.LogError("Could not find the target arrow for the locked target in the previous step");
									}
									else
									{
										Debug.LogError("You can only use startTargetArrowFromPreviousStepTarget if there is exactly one locked target in the previous step");
									}
								}
								else
								{
									Debug.LogError("You can't use startTargetArrowFromPreviousStepTarget on the first step of multi target selection");
								}
							}
							this.singleTargetArrow = new TargetArrow(this.cardLogic.transform, source: source);
                        }
						if (selectable.TryGetComponent(out Character character))
						{
							hoveredCellNode = character.GetComponent<EVROLIN.Navigation.NavigationAnchorComponentBase>().CurrentCell;

							// Seek target candidate said that I can target my ennemy
							if (targetCandidates != null && targetCandidates.HasTarget(character))
							{
								lastOrUseTarget = new Target(character);
							}
							this.singleTargetArrow.UpdateArrowEndPosition(character);

                        }
						else if (selectable.TryGetComponent(out NavigationGridComponentBase grid))
						{
							Character hoveredCharacter = null;
							// A grid hit resolves a node from the hit point; dead characters on
							// that node are ignored.
							hoveredCellNode = grid.FindNodeFromPosition(hitPos, null);
							if (hoveredCellNode.IsValid())
							{
								var charactersOnCell = hoveredCellNode.FindAnchorsWithComponent<Character>(character => !character.LifeComponent.IsDead());
								hoveredCharacter = charactersOnCell.Count > 0 ? charactersOnCell.First() : null;
								// A living character that is not a candidate falls back to testing
								// the cell itself as a target.
								if (hoveredCharacter != null && targetCandidates.HasTarget(hoveredCharacter))
								{
									lastOrUseTarget = new Target(hoveredCharacter);
								}
								else if(targetCandidates.HasTarget(hoveredCellNode))
								{
									lastOrUseTarget = new Target(hoveredCellNode);
								}

							}
							
							// The arrow end snaps to a character on the cell even when that
							// character is not a valid target.
							if (hoveredCharacter != null)
								this.singleTargetArrow.UpdateArrowEndPosition(hoveredCharacter);
							else
								this.singleTargetArrow.UpdateArrowEndPosition(hitPos);
						}
						else
						{
							this.singleTargetArrow.UpdateArrowEndPosition(hitPos);
						}
					}

					bool isHoveringNewNode = false;
                    // Nothing valid is hovered. ClearAllTargets notifies the card before it
                    // removes entries, so this second OnTargetUpdate is what reports the trimmed
                    // list.
                    if (lastOrUseTarget == null)
					{
						if (this.targetList.targets.Count > 0)
						{
							this.ClearAllTargets(true);
							cardLogic.OnTargetUpdate(targetList);
						}
						if (singleTargetArrow != null)
							singleTargetArrow.SetColor(GlobalSettings.CardEngine.invalidTargetColor);
					}
					else
					{
						if (startMultiTargetsSelection) 
						{
							if (isDragging)
							{
								// The lock toggles only on entering a new valid cell: dragging
								// across A, B and back to A toggles A twice, while holding still
								// on A toggles it once.
								if (hoveredCellNode.IsValid() && hoveredCellNode != lastDraggingCell)
								{
									lastDraggingCell = hoveredCellNode;
									if (this.IsTargetLocked(lastOrUseTarget))
									{
										this.TryUnLockTarget(lastOrUseTarget);
									}
									else
									{
										this.TryLockTarget(lastOrUseTarget);
									}
									
									isHoveringNewNode = true;
									ClearAllTargets(keepLockedTargets: true);
									// With canAutoValidate and min = max = 3, locking the third
									// target sets forceValidate, and OnValidateStep runs only
									// after the area feedback below has been updated.
									forceValidate = CurrentTargetingStep.canAutoValidate &&
									                this.LockedTargets.Count == this.targetCandidates.maxNumberOfTargetToPick &&
									                this.targetCandidates.maxNumberOfTargetToPick == this.targetCandidates.minNumberOfTargetToPick;
								} 
							}
							else
							{
								lastDraggingCell = NavigationNode.invalid;
							}
						}
						//It is now the way we store and clear our previously pointed tile 
						if (!targetList.HasTarget(lastOrUseTarget))
						{
							ClearAllTargets(keepLockedTargets: true);
							AddTarget(lastOrUseTarget);
							var targetColor = GlobalSettings.CardEngine.regularTargetColor;
							// Hero characters get the friendly color; all other targets get the
							// regular one.
							if (lastOrUseTarget.character != null && lastOrUseTarget.character.MatchFilter(CharacterFilter.Hero)) 
								targetColor = GlobalSettings.CardEngine.friendlyTargetColor;
							this.singleTargetArrow.SetColor(targetColor);
						}
					}

					// removeArrow is still true when the ray missed or hit a card, so the hover
					// arrow is discarded.
					if (singleTargetArrow != null & removeArrow)
					{
						this.singleTargetArrow.DestroyArrow();
						this.singleTargetArrow = null;
					}

					// Area feedback and the effect preview are rebuilt only when the hovered cell
					// changes or a lock toggled, with targets converted to their preview-side
					// counterparts after syncing the preview.
					if ((hoveredCellNode != previousCursorCell || isHoveringNewNode))
					{
						// Conditions to have an effect area here: we must have at least one target and the card must have a valid targeting method
						CardEffect.EffectPreview preview = null;
						if (this.targetList != null && targetList.Count > 0) 
						{
							TargetList previewTargetList = targetList.ConvertTargetListToMentalRepresentation(battleManager.BattlePreview);
							battleManager.BattlePreview.Sync(CardLogic.PreviewConfig);
							preview = this.cardLogic.CardInstance.PreviewEffectRange(cardLogic, cardUserMentalRepresentation,
								previewTargetList,
								battleManager.BattlePreview.GetComponent<Battle.PreviewBattleManager>());
						}

						var effectArea = default(List<EVROLIN.Navigation.NavigationNode>);
						if (preview != null)
						{
							// Whenever a preview exists, the hovered cell is added to the shown
							// effect area, so it is highlighted even when the preview range is
							// empty.
							if(preview.effectRange != null && preview.effectRange.Count > 0)
								effectArea = preview.effectRange;
							if (effectArea == null)
								effectArea = new List<NavigationNode>();
							if (hoveredCellNode.IsValid() && !effectArea.Contains(hoveredCellNode)) 
								effectArea.Add(hoveredCellNode);
						}
						// Without a preview, effectArea stays null and only the candidate area is
						// painted.
						FeedbackArea(targetCandidates.targetArea, effectArea, preview);
						previousCursorCell = hoveredCellNode;
					}
				}
				if (forceValidate)
				{
					OnValidateStep();
				}
			}
		}

		/// <summary>
		/// Paints the candidate area in the red tile style with the effect area passed alongside,
		/// then layers the effect preview on top when one is given.
		/// </summary>
		private void FeedbackArea(List<NavigationNode> area, List<NavigationNode> effectArea = null, CardEffect.EffectPreview effectPreview = null)
		{
			using (markerFeedbackArea.Auto())
			{
				battleManager.AreaFeedback.FeedbackArea(area, effectArea, null, EVROLIN.GameUI.FloodFillTile.TileStyle.Red);
				if (effectPreview != null)
					battleManager.AreaFeedback.AddEffectPreview(effectPreview);
			}
		}
		
		/// <summary>
		/// Called by the popup's validate action and by auto-validation. On the last step (step 1
		/// of a two-step card, since 1 + 1 == 2) it sets the minimum to the number of targets kept
		/// so HasEnoughTarget holds, fires the completion callback and closes the popup; otherwise
		/// it advances the step, rebuilds candidates and refreshes the prompt.
		/// </summary>
		private void OnValidateStep() 
		{
			this.ClearAllTargets(keepLockedTargets: true);
			if (currentStep + 1 == this.cardLogic.CardDescriptor.CardTarget.TargetingStepCount)
			{
				targetCandidates.minNumberOfTargetToPick = targetList.Count;
				this.onAllTargetsSelected?.Invoke();
				this.popup.Close();
			}
			else
			{
				this.currentStep++;
				this.PrepareCardTarget(this.CurrentCardTarget);
				popup.SetPrompt(cardLogic.CardInstance.GenerateMultiTargetSelectionPrompt(cardUser, battleManager, currentStep));
			}
		}

		/// <summary>
		/// Enter multi targets mode on already selected targets (if any).
		/// The targetCandidates are used to specify the number of additional targets that can be selected, final number of targets from all selections.
		/// </summary>
		/// <param name="onAllTargetsSelected"></param>
		/// <param name="onSelectionCancelled"></param>
		public void EnterMultiTargetsMode(CardLogic cardLogic, Action onAllTargetsSelected, Action onSelectionCancelled)
		{
			// Requires EnterTargetMode for the same card first; any other card only logs an error.
			if (this.IsCardInTargetMode(cardLogic))
			{
				this.startMultiTargetsSelection = true;

				// Targets picked before entering this mode become step 0 locks with their own
				// arrows, and the hover arrow is dropped.
				this.LockCurrentTargets();
				this.singleTargetArrow?.DestroyArrow();
				this.singleTargetArrow = null;
				// If those locks already fill a fixed-size first step of a multi-step card that
				// allows auto-validation, the flow jumps straight to step 1: for example min = max
				// = 1 with one preselected target on a two-step card.
				if (this.LockedTargets.Count == this.targetCandidates.minNumberOfTargetToPick &&
				    this.targetCandidates.minNumberOfTargetToPick == this.targetCandidates.maxNumberOfTargetToPick &&
				    this.cardLogic.CardDescriptor.CardTarget.TargetingStepCount > 1   && this.CurrentTargetingStep.canAutoValidate)
				{
					this.currentStep++;
					this.PrepareCardTarget(this.CurrentCardTarget);
				}

				var parameters = new MultiTargetsSelectionPopup.Parameters
				                 {
					                 targetMode = this,
									 onValidate = this.OnValidateStep,
					                 targetCandidates = targetCandidates,
					                 prompt = cardLogic.CardInstance.GenerateMultiTargetSelectionPrompt(cardUser, battleManager, this.currentStep)
				                 };


				this.onAllTargetsSelected = onAllTargetsSelected;
				this.popup = Popup.CreateAndOpen<MultiTargetsSelectionPopup>(GlobalSettings.CardEngine.multiTargetsSelectionPopupPrefab,
				                                                             parameters);
				// Cancelling the popup only forwards to the caller's callback; tearing down target
				// mode is left to that callback.
				this.popup.onCancel.AddListener(() => onSelectionCancelled?.Invoke());
			}
			else
			{
				Debug.LogError($"TargetMode: Trying to enter MultiTargets mode while not in TargetMode with the cardLogic");
			}
		}
		private CardTarget.CardTargetBase CurrentCardTarget
		{
			get { return this.CurrentTargetingStep.cardTarget; }
		}

		/// <summary>
		/// Valid only while cardLogic is set; every step-dependent check reads through this.
		/// </summary>
		private CardTarget.TargetingStep CurrentTargetingStep
		{
			get { return this.cardLogic.CardDescriptor.CardTarget.GetTargetingStep(currentStep); }
		}

		/// <summary>
		/// Re-entering with the same card does nothing and keeps step and locks; switching cards
		/// exits the previous one first.
		/// </summary>
		public void EnterTargetMode(CardLogic cardLogic, Hero cardUser)
		{
			if (this.cardLogic != cardLogic)
			{
				if (this.cardLogic != null)
				{
					this.ExitTargetMode(this.cardLogic);
				}

				this.cardLogic = cardLogic;
				this.cardUser  = cardUser;
				popup          = null;
				onAllTargetsSelected = null;
				this.currentStep   = 0;
				this.lockedTargetsPerStep.Clear();
				
				cardUserMentalRepresentation = cardLogic.CardInstance.CardCategory == CardCategory.HeroCard ? cardUser.MentalRepresentation : null;
				this.PrepareCardTarget(this.CurrentCardTarget);
			}
		}

		/// <summary>
		/// Rebuilds targetCandidates for the given step against a freshly synced battle preview,
		/// passing the hero as user only for hero cards. With null candidates all feedback is
		/// skipped, but the card is still notified.
		/// </summary>
		private void PrepareCardTarget(CardTarget.CardTargetBase cardTarget) 
		{
			// Remove the cursor highlight 
			previousCursorCell = NavigationNode.invalid;
			
			this.battleManager.BattlePreview.Sync(CardLogic.PreviewConfig);
			this.targetCandidates = this.cardLogic.CardInstance.GetPotentialTarget(
				this.battleManager.BattlePreview.GetComponent<Battle.PreviewBattleManager>(), 
				cardLogic.CardInstance.CardCategory == CardCategory.HeroCard ? this.cardUser : null,
				cardTarget);

			if (this.targetCandidates != null)
			{
				if (this.targetCandidates.targetArea != null) 
				{
					this.FeedbackArea(this.targetCandidates.targetArea);
				}

				// AllTargets steps add every candidate at once, each with its own arrow, so no
				// pointer aiming is needed.
				if (cardTarget.GetTargetType() == CardTarget.TargetType.AllTargets)
				{
					foreach (Target sourceTarget in this.targetCandidates.targets)
					{
						Target added;
						if (sourceTarget.character != null)
						{
							added = this.AddTargetCharacter(sourceTarget.character);
						}
						else
						{
							added = this.AddTargetCell(sourceTarget.cell);
						}
						TargetArrow arrow = new TargetArrow(this.cardLogic.transform, added);
						this.targetArrows.Add(arrow);
					}

					// Preview effect in case there is a targeting caster / target
					if (targetList.Count > 0)
					{
						TargetList previewTargetList = targetList.ConvertTargetListToMentalRepresentation(battleManager.BattlePreview);
						battleManager.BattlePreview.Sync(CardLogic.PreviewConfig);
						var preview = this.cardLogic.CardInstance.PreviewEffectRange(cardLogic,
							cardUserMentalRepresentation,
							previewTargetList,
							battleManager.BattlePreview.GetComponent<Battle.BattleManagerBase>());

						List<EVROLIN.Navigation.NavigationNode> effectArea = null;
						if (preview != null && preview.effectRange != null && preview.effectRange.Count > 0)
							effectArea = preview.effectRange;
						this.FeedbackArea(this.targetCandidates.targetArea, effectArea, preview);
					}
				}
				// I Need to pass the current cardTarget that is not the one that is set in the CardDescriptor
				if (cardTarget.GetTargetType() == CardTarget.TargetType.TargetSelection) 
				{
					// Get the PreviewBattleManager from the battleManager in order to set our DefensiveStatValue and stats
					this.battleManager.BattlePreview.Sync(CardLogic.PreviewConfig);
					
					// Represent character that are potential targets
					using (CollectionPool<List<ICharacter>, ICharacter>.Get(out List<ICharacter> targetableCharacters))
					{
						// The pooled list goes back to the pool when the using block ends, so it
						// must not be kept.
						this.cardLogic.CardInstance.GetAllPotentialTargetCharacters(this.battleManager.BattlePreview.GetComponent<Battle.PreviewBattleManager>(),
							this.cardUser, targetableCharacters, cardTarget);
						foreach (ICharacter icharacter in targetableCharacters)
						{
							// Only characters whose original object has a feedback component get
							// highlighted and are remembered for removal.
							if (icharacter.OriginalCharacter.TryGetComponent(out CharacterFeedbackComponent feedback))
							{
								feedback.SetAsTargetCandidate(true);
								this.validTargetEffectsToRemove.Add(feedback);
							}
						}
					}
				}
			}
			this.cardLogic.OnTargetUpdate(this.targetList);
		}

		public bool NeedUserConfirmation()
		{
			return !this.CurrentTargetingStep.canAutoValidate;
		}

		/// <summary>
		/// Multi-step cards always need the multi-target flow; single-step selection cards need it
		/// only when more than one target is allowed and one has already been picked.
		/// </summary>
		public bool ShouldEnterMultiTargetsMode()
		{
			if (cardLogic.CardDescriptor.CardTarget.TargetingStepCount > 1)
				return true;
			return cardLogic.CardDescriptor.CardTarget.GetTargetType() == CardTarget.TargetType.TargetSelection &&
			       this.targetCandidates != null && 
			       this.targetCandidates.maxNumberOfTargetToPick > 1 &&
			       this.targetList.Count > 0;
		}

		public bool ShouldDragCard()
        {
			return IsInTargetMode && this.CurrentCardTarget.GetTargetType() != CardTarget.TargetType.TargetSelection;
		}

		/// <summary>
		/// Calls for any card other than the active one are ignored. The teardown runs before
		/// cardLogic is nulled, because ClearAllTargets and the final OnTargetUpdate both need the
		/// card to report the now-empty list.
		/// </summary>
		public bool ExitTargetMode(CardLogic cardLogic)
		{
			if (this.cardLogic == cardLogic)
			{
				foreach (var characterEffect in this.validTargetEffectsToRemove)
				{
					characterEffect.SetAsTargetCandidate(false);
				}
				this.validTargetEffectsToRemove.Clear();
				
				this.ClearAllTargets(keepLockedTargets: false);
				foreach (TargetArrow arrow in this.targetArrows)
				{
					arrow.DestroyArrow();
				}
				this.targetArrows.Clear();
				if (this.singleTargetArrow != null)
				{
					this.singleTargetArrow.DestroyArrow();
				}
				this.singleTargetArrow = null;
				this.targetCandidates  = null;
				this.cardLogic.OnTargetUpdate(this.targetList);
				this.cardLogic = null;
				this.startMultiTargetsSelection = false;

				
				return true;
			}

			return true;
		}
		
		/// <summary>
		/// Returns null when the cell is already listed; otherwise adds it and notifies the card.
		/// </summary>
		private Target AddTargetCell(NavigationNode target)
		{
			Target addedTarget = null;
			if (!this.targetList.HasTarget(target))
			{
				addedTarget = new Target(target);
				this.targetList.targets.Add(addedTarget);
				if (this.cardLogic != null)
				{
					this.cardLogic.OnTargetUpdate(this.targetList);
				}
			}

			return addedTarget;
		}

		/// <summary>
		/// Pads the per-step list up to currentStep: reading at step 2 with only step 0 stored adds
		/// two empty lists.
		/// </summary>
		private List<Target> LockedTargets 
		{
			get
			{
				while (this.lockedTargetsPerStep.Count <= this.currentStep)
				{
					this.lockedTargetsPerStep.Add(new List<Target>());	
				}

				return this.lockedTargetsPerStep[this.currentStep];
			}
		}

		/// <summary>
		/// Each newly locked target gets a persistent arrow sharing the hover arrow's source, so
		/// chained steps draw from the previous step's target.
		/// </summary>
		private void TryLockTarget(Target target)
		{
			if (!this.LockedTargets.Contains(target))
			{
				this.LockedTargets.Add(target);
				TargetArrow arrow = new TargetArrow(this.cardLogic.transform, target, source: this.singleTargetArrow?.source);
				this.targetArrows.Add(arrow);
			}
			
			// This is not supposed to happen
			while (this.LockedTargets.Count > this.targetCandidates.maxNumberOfTargetToPick)
			{
				var targetToRemove = this.LockedTargets[0];
				this.TryUnLockTarget(targetToRemove);
			}
		}
		
		/// <summary>
		/// Only the current step's locks are removed; every arrow whose target equals this one is
		/// destroyed and dropped from the list.
		/// </summary>
		private void TryUnLockTarget(Target target)
		{
			if (this.LockedTargets.Remove(target))
			{
				this.targetArrows.RemoveAll(ta =>
				                            {
					                            if (ta.target.Equals(target))
					                            {
						                            ta.DestroyArrow();
						                            return true;
					                            }
					                            else
						                            return false;
				                            });
			}
		}
		
		private void LockCurrentTargets()
		{
			foreach (var target in this.targetList.targets)
			{
				this.TryLockTarget(target);
			}
		}

		/// <summary>
		/// Checks every step, so a target locked earlier stays in targetList and keeps its targeted
		/// state during later steps.
		/// </summary>
		private bool IsTargetLocked(Target target)
		{
			foreach (List<Target> lockedTargets in this.lockedTargetsPerStep)
			{
				if (lockedTargets.Contains(target))
				{
					return true;
				}
			}

			return false;
		}
		
		/// <summary>
		/// Returns the target when it was added, or null when an equal target is already listed.
		/// </summary>
		private Target AddTarget(Target target)
		{
			if (!this.targetList.HasTarget(target))
			{
				this.targetList.targets.Add(target);
				if (target.character != null)
				{
					target.character.SetTargeted(true);
				}
				if (this.cardLogic != null)
				{
					this.cardLogic.OnTargetUpdate(this.targetList);
				}
				return target;
			}

			return null;
		}

		private Target AddTargetCharacter(ICharacter target)
		{
			Target addedTarget = null;
			if (!this.targetList.HasTarget(target))
			{
				addedTarget = new Target(target);
				this.targetList.targets.Add(addedTarget);
                target.SetTargeted(true);
				if (this.cardLogic != null)
				{
					this.cardLogic.OnTargetUpdate(this.targetList);
				}
			}

			return addedTarget;
		}

		/// <summary>
		/// With keepLockedTargets only targets unlocked in every step are dropped; without it
		/// everything is. The card is notified before the list changes, so it sees the old
		/// contents.
		/// </summary>
		private void ClearAllTargets(bool keepLockedTargets = false) 
		{
			using (CollectionPool<List<Target>, Target>.Get(out var uselessTargets))
			{
				bool removedAnyTarget = false;
				foreach (var target in this.targetList.targets)
				{
					if (target.character != null)
					{
						if (!keepLockedTargets || !IsTargetLocked(target))
						{
							(target).character.SetTargeted(false);
						}
					}

					if (keepLockedTargets)
					{
						if (!IsTargetLocked(target))
						{
							// Removal is deferred to the pooled list because removing inside this
							// foreach would break the enumeration.
							uselessTargets.Add(target);
							removedAnyTarget = true;
						}
					}
					else
					{
						removedAnyTarget = true;
					}
				}

				if (removedAnyTarget && this.cardLogic != null)
				{
					this.cardLogic.OnTargetUpdate(this.targetList);
				}

				if (keepLockedTargets)
				{
					foreach (var target in uselessTargets)
					{
						this.targetList.targets.Remove(target);
					}
				}
				else
				{
					this.targetList.targets.Clear();
				}
			}
		}

		/// <summary>
		/// Wraps one instantiated arrow renderer drawn from the card, or from a source arrow's
		/// target, to a target or a point.
		/// </summary>
		internal class TargetArrow
		{
			private Arrow.ArrowRenderer arrow;
			public TargetArrow source;
			private          Color              color;
			public Target      target;

			public TargetArrow(Transform cardTransform, Target target = null, TargetArrow source = null)
			{
				this.target = target;
				this.source = source;
				arrow       = UnityEngine.Object.Instantiate(GlobalSettings.CardEngine.targetArrow);
				arrow.SetUpwards(cardTransform.TransformVector(Vector3.up));
				Vector3 arrowStart = ComputeArrowStartPosition(cardTransform);
				Vector3 arrowEnd = target != null ? ComputeArrowEndPosition(target) : arrowStart;
				arrow.SetPositions(arrowStart, arrowEnd);
				if (source != null)
				{
					// Arrows chained from a source are drawn with a height of 0.5.
					arrow.SetHeight(0.5f);
				}
				var color = GlobalSettings.CardEngine.regularTargetColor;
				if (target != null && target.character != null && target.character.MatchFilter(CharacterFilter.Hero)) 
					color = GlobalSettings.CardEngine.friendlyTargetColor;
				SetColor(color);
			}

			public void UpdateCardTransform(Transform cardTransform)
			{
				arrow.SetStartPosition(this.ComputeArrowStartPosition(cardTransform));
				// Chained arrows take world up rather than the card's up, since they no longer
				// start at the card.
				var upwards = this.source == null ? cardTransform.TransformVector(Vector3.up) : Vector3.up;
				arrow.SetUpwards(upwards);
			}

			public void UpdateArrowEndPosition(ICharacter target)
			{
				arrow.SetEndPosition(ComputeArrowEndPosition(target));
			}
	
			public void UpdateArrowEndPosition(Vector3 position)
			{
				arrow.SetEndPosition(ComputeArrowEndPosition(position));
			}
			
			public void SetColor(Color color)
			{
				// If this arrow comes from a source, then it should have the same color as the source arrow 
				if (source != null && color != GlobalSettings.CardEngine.invalidTargetColor)
					color = source.color;
				this.color = color;
				this.arrow.SetColor(color);
			}
	
			/// <summary>
			/// Destroys the renderer's GameObject; this wrapper must not be used afterwards.
			/// </summary>
			public void DestroyArrow()
			{
				UnityEngine.Object.Destroy(this.arrow.gameObject);
				this.arrow = null;
			}

			private Vector3 ComputeArrowEndPosition(Target target)
			{
				if (target.character != null)
					return ComputeArrowEndPosition(target.character);
				else
					return ComputeArrowEndPosition(target.cell);
			}

			private Vector3 ComputeArrowEndPosition(ICharacter target)
			{
				// The end point floats 0.5 above the measured height, or 2.5 above the position
				// without CharacterBounds: a height of 1.8 gives 2.3.
				if (target.TryGetComponent(out CharacterBounds bound))
					return target.transform.position + Vector3.up * (bound.GetCharacterHeight() + 0.5f);
				return target.transform.position + Vector3.up * 2.5f;
			}
			
			private Vector3 ComputeArrowEndPosition(NavigationNode target)
			{
				return target.GetPosition() + Vector3.up * 0.5f;;
			}
			
			private Vector3 ComputeArrowEndPosition(Vector3 target)
			{
				return target;
			}

			private Vector3 ComputeArrowStartPosition(Transform cardTransform)
			{
				// Chained arrows start where their source arrow ends; all others start 2 units
				// along the card's up vector.
				if (this.source != null && this.source.target != null)
				{
					return this.source.ComputeArrowEndPosition(this.source.target);
				}
				return cardTransform.position + cardTransform.TransformVector(Vector3.up) * 2f;
			}
		}
	}
}

/*
 * Fills a panel describing a monster's card action or triggered effect: icon, name, range, damage,
 * an undodgeable marker and a localized description. Both public Setup overloads first ask the
 * battle brain for the monster's preview copy and sync the battle preview. The action or effect
 * then writes its smart-string values into a shared dictionary; when there is no preview, the
 * dictionary is cleared. The private Setup reads the "range", "damage" and "undodgeable" keys to
 * fill or hide those widgets, and builds a new localized description that takes the dictionary as
 * its argument.
 */
using EVROLIN.Camera;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;
using Object = UnityEngine.Object;

namespace GameUI
{
    // Display a monster action or triggered effect
    public class MonsterActionDisplay : MonoBehaviour
    {
        [SerializeField] private Image icon;
        [SerializeField] private LocalizeStringEvent actionName;
        [SerializeField] private LocalizeStringEvent actionDescription;
        [SerializeField] private LocalizeStringEvent range;
        [SerializeField] private LocalizeStringEvent damage;
        [SerializeField] private GameObject undodgeable;
        [SerializeField] private GameObject descriptionSeparator;
        private LocalizedString actionSummaryString;

        /// <summary>
        /// PrepareSmartStringArgs fills this and the private Setup reads it by key; it is reused
        /// across calls, which is why it is cleared when no preview exists.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> actionSummaryArgs =
            new System.Collections.Generic.Dictionary<string, string>();

        public void Setup(Monster monster, CardEngine.MonsterCardDescriptor monsterAction)
        {
            PreviewCharacter monsterPreview = this.PrepareMentalRepresentation(monster);
            if (monsterPreview)
            {
                // The live battle manager's PreviewBattleManager is passed as the context for
                // computing the values.
                Battle.BattleManager trueBattleManager = GameManagers.GetManager<Battle.BattleManager>();

                monsterAction.PrepareSmartStringArgs(this.actionSummaryArgs, monsterPreview, null,
                    trueBattleManager.PreviewBattleManager);
            }
            else
            {
                this.actionSummaryArgs.Clear();
            }

            this.Setup(monster, monsterAction.CardPicture, monsterAction.ActionName, monsterAction.ActionSummary);
        }

        public void Setup(Monster monster, CardEngine.CardEffect.CharacterTriggeredEffects triggeredEffect)
        {
            PreviewCharacter monsterPreview = this.PrepareMentalRepresentation(monster);
            if (monsterPreview)
            {
                Battle.BattleManager trueBattleManager = GameManagers.GetManager<Battle.BattleManager>();
                triggeredEffect.PrepareSmartStringArgs(this.actionSummaryArgs, monsterPreview,
                    trueBattleManager.PreviewBattleManager);
            }
            else
            {
                this.actionSummaryArgs.Clear();
            }

            this.Setup(monster, triggeredEffect.effectIcon, triggeredEffect.effectName,
                triggeredEffect.effectDescription);
        }

        /// <summary>
        /// Returns the monster's preview character after syncing the preview simulation, or null
        /// when there is no battle brain or the brain gives no representation.
        /// </summary>
        public PreviewCharacter PrepareMentalRepresentation(Monster monster)
        {
            var battleManager = GameManagers.GetManager<Battle.BattleManager>();
            PreviewCharacter monsterPreview = null;
            if (battleManager.BattleBrain != null)
                monsterPreview = battleManager.BattleBrain.GetMentalRepresentation(monster);
            if (monsterPreview)
            {
                // Sync simulation with the Battle
                GameplayAttributes.PreviewConfig previewConfig;
                // Outside a battle, when the phase is Invalid, the preview simulates a monsters'
                // turn.
                if (battleManager.CurrentTurnPhase != Battle.TurnPhase.Invalid)
                {
                    previewConfig = Battle.BattleBrain.GetPreviewConfig(battleManager);
                }
                else
                {
                    previewConfig = new GameplayAttributes.PreviewConfig
                    {
                        simulationPhase = Battle.TurnPhase.MonstersTurn
                    };
                }

                battleManager.BattlePreview.Sync(previewConfig);
                return monsterPreview;
            }

            return null;
        }

        private void Setup(Monster monster, Sprite actionIcon, LocalizedString actionName,
            LocalizedString actionDescription)
        {
            this.icon.sprite = actionIcon;
            this.actionName.StringReference = actionName;


            // Range and damage are written into a "value" string variable on their localized
            // strings; when the key is missing, the widget is hidden.
            if (this.actionSummaryArgs.ContainsKey("range"))
            {
                if (this.range.StringReference.TryGetValue("value", out IVariable variable))
                {
                    if (variable is StringVariable stringVariable)
                    {
                        stringVariable.Value = this.actionSummaryArgs["range"];
                    }
                }
            }
            else
            {
                // Only ever hidden here, never activated, so visibility otherwise rests on the
                // prefab's initial state.
                this.range.gameObject.SetActive(false);
            }


            if (this.actionSummaryArgs.ContainsKey("undodgeable"))
            {
                if (this.undodgeable)
                {
                    // Compared against the exact string "true"; any other value hides the marker.
                    this.undodgeable.SetActive(this.actionSummaryArgs["undodgeable"] == "true");
                }
            }
            else if (this.undodgeable)
            {
                this.undodgeable.SetActive(false);
            }


            if (this.actionSummaryArgs.ContainsKey("damage"))
            {
                if (this.damage.StringReference.TryGetValue("value", out IVariable variable))
                {
                    if (variable is StringVariable stringVariable)
                    {
                        stringVariable.Value = this.actionSummaryArgs["damage"];
                    }
                }
            }
            else
            {
                this.damage.gameObject.SetActive(false);
            }

            // When both range and damage are hidden, their shared parent is hidden as well.
            if (!this.damage.gameObject.activeSelf && !this.range.gameObject.activeSelf)
            {
                this.damage.transform.parent.gameObject.SetActive(false);
            }

            if (!actionDescription.IsEmpty)
            {
                // A new LocalizedString is built from the same table and entry, so the variables
                // added below go on this object rather than on actionDescription.
                this.actionSummaryString =
                    new LocalizedString(actionDescription.TableReference, actionDescription.TableEntryReference);

                // The dictionary is passed as the smart-format argument, so the description's
                // format can read its entries.
                this.actionSummaryString.Arguments = new object[] { this.actionSummaryArgs };
                // Variables already on the source description are copied first, then monsterName
                // is added.
                foreach (var variableKvp in actionDescription)
                {
                    this.actionSummaryString.Add(variableKvp.Key, variableKvp.Value);
                }

                this.actionSummaryString.Add("monsterName", monster.GetCharacterName());
                this.actionDescription.StringReference = this.actionSummaryString;
                // Forces the text to regenerate with the new arguments and variables.
                this.actionSummaryString.RefreshString();
            }
            else
            {
                // With an empty description, the text and its optional separator are hidden.
                this.actionDescription.gameObject.SetActive(false);
                if (this.descriptionSeparator)
                {
                    this.descriptionSeparator.SetActive(false);
                }
            }
        }
    }
}

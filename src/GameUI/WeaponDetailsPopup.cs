/*
 * Popup that describes the weapon of a WeaponDisplay. It shows a rendered preview texture
 * requested from PrefabPreviewManager, a localized name, and a description whose smart-string
 * arguments the weapon fills in. It also shows an optional help panel and one equip button per
 * eligible hero. The preview id is kept so OnDestroy can release the preview. As an
 * IAttributesProvider, it exposes the weapon's attributes once Open has set the weapon. An equip
 * button hands the work to WeaponDisplay.EquipToHero and then closes the popup.
 */
using System.Collections.Generic;
using Battle;
using GameplayAttributes;
using EVROLIN.GameUI;
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using UnityEngine.UI;
using IVariable = UnityEngine.Localization.SmartFormat.PersistentVariables.IVariable;

namespace GameUI
{
    public class WeaponDetailsPopup : PopupWithParameters<WeaponDetailsPopupParameters>, IAttributesProvider
    {
        [SerializeField] private GameObject buttonRow;
        [SerializeField] private HelpPanel helpPanel;
        [SerializeField] private RawImage weaponImage;
        [SerializeField] private UnityEngine.Localization.Components.LocalizeStringEvent weaponName;
        [SerializeField] private UnityEngine.Localization.Components.LocalizeStringEvent weaponDescription;
        [SerializeField] private GameObject equipButtonTemplate;

        private HeroWeapon heroWeapon;
        private PrefabPreviewManager prefabPreviewManager;
        private PrefabPreviewManager.PreviewId previewId;
        /// <summary>
        /// Null before Open assigns a weapon, or once the weapon object has been destroyed, because
        /// of Unity's object bool conversion.
        /// </summary>
        public IAttributesComponent AttributesComponent => heroWeapon ? heroWeapon.AttributesComponent : null;
        
        private void Awake()
        {
            prefabPreviewManager = GameManagers.GetManager<PrefabPreviewManager>();
        }

        private void OnDestroy()
        {
            // A preview is released only if one was requested.
            if (previewId.IsSet())
            {
                prefabPreviewManager.ReleasePreview(previewId);
            }
        }

        public override void Open(GameObject parent, WeaponDetailsPopupParameters popupParameters)
        {
            BattleManager battleManager = GameManagers.GetManager<BattleManager>();
            heroWeapon = popupParameters.weaponDisplay.HeroWeapon;
            // The preview is built from the original prefab behind the pooled weapon instance, not
            // from the instance itself.
            previewId =  prefabPreviewManager.RequestPreview(PoolablePrefab.GetOriginalPrefab(heroWeapon.gameObject),
                    true, 50f, 512);
            weaponImage.texture = prefabPreviewManager.GetPreviewTexture(previewId);
            weaponName.StringReference = heroWeapon.weaponName;

            weaponDescription.StringReference = heroWeapon.weaponDescription;
            // The dictionary is set as the argument before the weapon fills it. Because the same
            // instance is shared, the entries added next are seen when the string refreshes.
            weaponDescription.StringReference.Arguments = new object[] { descriptionArgs };
            heroWeapon.PrepareSmartStringArgs(weaponDescription.StringReference, descriptionArgs);
            
            // Reformats the description now that its arguments are filled.
            weaponDescription.StringReference.RefreshString();
            
            if (helpPanel)
            {
                HelpDataCollection helpDataCollection = new HelpDataCollection();
                heroWeapon.CollectHelpData(helpDataCollection);
                if (helpDataCollection.Count > 0)
                {
                    helpPanel.Setup(helpDataCollection);
                }

                // The help panel is hidden when the weapon supplies no help entries, and its Setup
                // is skipped.
                helpPanel.gameObject.SetActive(helpDataCollection.Count > 0);
            }

            bool showButtonRow = false;
            // Equip buttons are offered only when requested and never during a battle.
            if (popupParameters.showEquipButton && !battleManager.IsInBattle())
            {
                foreach (var hero in GameManagers.GetManager<CharactersManager>().Heroes)
                {
                    // Only heroes in the group that can hold the weapon in either hand get a
                    // button.
                    if (hero.IsPartOfTheGroup() && heroWeapon.CanEquipToHero(hero, HeroWeapon.Hand.Any))
                    {
                        var equipButton = Instantiate(equipButtonTemplate, buttonRow.transform);
                        var button = equipButton.GetComponentInChildren<Button>();
                        // The foreach variable is new on each iteration, so each button's lambda
                        // captures its own hero.
                        button.onClick.AddListener(() => { EquipToHero(popupParameters.weaponDisplay, hero); });
                        // Provides the "heroName" variable to the button's localized label.
                        button.GetComponentInChildren<UnityEngine.Localization.Components.LocalizeStringEvent>().StringReference.Add(
                            "heroName", hero.GetCharacterName()); 
                            showButtonRow = true;
                    }
                }
            }
            
            // The row stays hidden when no hero qualified.
            buttonRow.SetActive(showButtonRow);
        }

        private void EquipToHero(WeaponDisplay weaponDisplay, Hero hero)
        {
            weaponDisplay.EquipToHero(hero);
            Close();
        }
        
        /// <summary>
        /// Filled by the weapon in Open and referenced by the description string as its
        /// smart-format argument.
        /// </summary>
        private readonly Dictionary<string, string> descriptionArgs = new Dictionary<string, string>();
    }
}

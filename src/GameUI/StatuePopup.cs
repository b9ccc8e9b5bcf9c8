/*
 * Open asks the progression manager, when one exists, whether every crystal is activated; without
 * a manager the statue counts as not ready. When not ready it shows the missing-crystals content,
 * and only when ready it shows the end button. Clicking that button opens the end game popup
 * without parameters, then closes this one.
 */
using System;
using EVROLIN;
using EVROLIN.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace GameUI
{
    // The ending statue: once every activation crystal is lit, its button ends the game.
    public class StatuePopup : PopupWithParameters<StatuePopup.Parameters>
    {
        [Serializable]
        public class Parameters : PopupParameters
        {
        }

        [SerializeField] private GameObject crystalsMissingContent;
        [SerializeField] private Button endGameButton;
        [SerializeField, PrefabWithComponentPicker] private EndGamePopup endGamePopup;

        public override void Open(GameObject parent, Parameters popupParameters)
        {
            var progressionManager = GameManagers.TryGetManager<ProgressionManager>();
            // TryGetManager can return null, which is treated as crystals missing.
            bool allCrystalsActivated = progressionManager != null && progressionManager.AreAllCrystalsActivated();
            if (crystalsMissingContent)
            {
                crystalsMissingContent.SetActive(!allCrystalsActivated);
            }
            endGameButton.gameObject.SetActive(allCrystalsActivated);
            endGameButton.onClick.AddListener(() =>
            {
                CreateAndOpen(endGamePopup);
                Close();
            });
        }
    }
}

/*
 * Covers the scene start with a full-screen image until the game is ready, then reveals it and
 * briefly shows the island's generated name. A coroutine started in Awake waits for the main hero
 * and the end of onboarding, types the name, and waits for world streaming and graphics warm-up.
 * It then fades the image, fades the name and opens the days-on-the-island popup. The current
 * tween is kept so OnDestroy can kill it mid-fade.
 */
using DG.Tweening;
using GameUI;
using EVROLIN.Progression;
using EVROLIN.Save;
using EVROLIN.WorldMap;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EVROLIN.GameUI
{
    /// <summary>
    /// Smooth starting fading that cover things loading and GameObject instance bloup.
    /// </summary>
    internal class StartingFade : MonoBehaviour
    {
        [SerializeField] private Image fadeImage;
        [SerializeField] private TextMeshProUGUI islandeName;
        [SerializeField] private float nameDisplayTime = 2f;
        [SerializeField, PrefabWithComponentPicker] private DaysOnTheIslandPopup daysOnTheIslandPopup;
        private Tween fadeTween;
        private CharactersManager characterManager;
        private WorldMapComponent worldMap;
        private ProgressionManager progressionManager;

        private void Awake()
        {
            characterManager = GameManagers.GetManager<CharactersManager>();
            worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
            progressionManager = GameManagers.GetManager<ProgressionManager>();

            if (islandeName)
            {
                islandeName.gameObject.SetActive(false);
            }

            if (fadeImage)
            {
                fadeImage.gameObject.SetActive(true);
            }

            StartCoroutine(StartFlow());
        }

        private void OnDestroy()
        {
            fadeTween?.Kill();
        }

        private IEnumerator StartFlow()
        {
            // Wait hero spawn
            while (characterManager.GetMainHero() == null)
            {
                yield return null;
            }

            while (progressionManager.IsOnboardingInProgress)
            {
                yield return null;
            }

            float nameTypeTime = 0;
            // show the name
            if (SaveDataSingleton<RunSaveData>.ActiveSave != null && islandeName)
            {
                islandeName.text = "";
                string displayedName = IslandNameGenerator.GenerateIslandName(SaveDataSingleton<RunSaveData>.ActiveSave.seed.IslandSeed);
                // Typing takes 0.2 s per character, so a 12-letter name types over 2.4 s; this
                // time is added to the display wait below.
                nameTypeTime = displayedName.Length * 0.2f;
                islandeName.DOText(displayedName, nameTypeTime);
                islandeName.gameObject.SetActive(true);
            }

            // The do-while waits at least one frame, even when streaming and warm-up are already
            // done.
            do
            {
                yield return null;
            }
            while (worldMap.IsStreaming || GraphicsStateAutoRecorder.IsWarmingUp);

            if (fadeImage)
            {
                fadeTween = fadeImage.DOFade(0, 1f);
                yield return fadeTween.WaitForCompletion();
                fadeImage.gameObject.SetActive(false);
                fadeTween = null;
            }

            // hide the name
            if (SaveDataSingleton<RunSaveData>.ActiveSave != null && islandeName)
            {
                // Counted from the end of the image fade. With 2.4 s of typing and the default 2 s
                // display time, the name starts fading 4.4 s later.
                yield return new WaitForSeconds(nameTypeTime + nameDisplayTime);
                fadeTween = islandeName.DOFade(0, 1f);
                yield return fadeTween.WaitForCompletion();
                islandeName.gameObject.SetActive(false);
                fadeTween = null;

                // The popup opens only on this branch, which needs a run save and an assigned name
                // label.
                yield return new WaitForSeconds(1f);
                if (daysOnTheIslandPopup)
                {
                    Popup.CreateAndOpen(daysOnTheIslandPopup);
                }
            }
        }
    }
}

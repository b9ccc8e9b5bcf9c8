/*
 * Drives the graphics settings panel: a full-screen switch, a resolution list, the quality level,
 * a mobile-only target frame rate and a debug-only shader capture switch cloned from the
 * full-screen row. Awake resolves the controls and hides rows the platform can't use. Start fills
 * the dropdowns and sets their values before attaching listeners. User choices go straight to
 * Screen, QualitySettings, Application or the GameSettings save. LateUpdate watches the screen
 * size and mode and rebuilds the resolution list a few frames after they settle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVROLIN.Save;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using TMPro;
using UltimateClean;
using UnityEngine.Rendering;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;

namespace EVROLIN.GameUI
{
    /// <summary>
    /// Graphic settings.
    /// </summary>
    public class GraphicSettings : MonoBehaviour
    {
        [SerializeField] private GameObject fullScreenGao;
        [SerializeField] private GameObject resolutionGao;
        [SerializeField] private GameObject targetFpsGao;
        [SerializeField] private GameObject qualityGao;

        /// <summary>
        /// Used internaly to create more options.
        /// </summary>
        public GameObject SettingRowTemplate => fullScreenGao;

        /// <summary>
        /// Fixed sizes offered alongside the current size and each display's native size;
        /// duplicates are dropped when the list is built.
        /// </summary>
        private static readonly List<Vector2Int> standardResolutions = new List<Vector2Int>()
        {
            new Vector2Int(1280, 720),
            new Vector2Int(1920, 1080),
            new Vector2Int(2560, 1440),
        };

        private TMP_Dropdown resolutionDropDown;
        private TMP_Dropdown targetFpsDropDown;
        private TMP_Dropdown qualityDropDown;
        private Switch fullScreenSwitch;
        private Switch graphicsStateCaptureSwitch;

        /// <summary>
        /// Resolutions in the order BuildResolutionOption added them; OnResolutionSelected indexes
        /// this list with the dropdown value.
        /// </summary>
        private List<Vector2Int> currentResolutionOption;

        private int lastScreenWidth;
        private int lastScreenHeight;
        private FullScreenMode lastFullScreenMode;
        /// <summary>
        /// Frames left before the resolution UI is rebuilt. It is set to 5 on a screen change and
        /// counted down while nothing changes. At 0 it triggers the rebuild, then it is parked at
        /// -1 so each change rebuilds once.
        /// </summary>
        private int callOnScreenResolutionChangedDelay = 0;
        
        private void Awake()
        {
            fullScreenSwitch = fullScreenGao.GetComponentInChildren<Switch>();
            resolutionDropDown = resolutionGao.GetComponentInChildren<TMP_Dropdown>();
            qualityDropDown = qualityGao.GetComponentInChildren<TMP_Dropdown>();
            targetFpsDropDown = targetFpsGao.GetComponentInChildren<TMP_Dropdown>();
            CreateGraphicsStateCaptureSetting();
            
            // Without resolution support neither row can work, so both are hidden, and Start hooks
            // no listeners for them.
            if (!GameSettings.SupportResolutionChange())
            {
                fullScreenGao.SetActive(false);
                resolutionGao.SetActive(false);
            }
            
            targetFpsGao.SetActive(Application.isMobilePlatform);
        }

        void CreateGraphicsStateCaptureSetting()
        {
            // Copies the full-screen row so the new setting gets its layout and switch, and places
            // the copy directly after this panel's object under the same parent.
            GameObject captureGao = Instantiate(fullScreenGao, transform.parent);
            captureGao.name = "Graphics State Capture Setting";
            captureGao.transform.SetSiblingIndex(transform.GetSiblingIndex() + 1);
            captureGao.SetActive(Debug.isDebugBuild && SystemInfo.supportsParallelPSOCreation);

            TMP_Text captureLabel = captureGao.GetComponentInChildren<TMP_Text>();
            // Localization is removed first; otherwise the localized string component could
            // overwrite the fixed label text set below.
            RemoveLocalization(captureLabel);
            captureLabel.text = "Shader capture:";

            graphicsStateCaptureSwitch = captureGao.GetComponentInChildren<Switch>();
        }

        private static void RemoveLocalization(TMP_Text label)
        {
            foreach (Component component in label.GetComponents<Component>())
            {
                if (component != null && component.GetType().Name == nameof(LocalizeStringEvent))
                {
                    if (component is Behaviour behaviour)
                    {
                        // Disabling stops the component from touching the text for the rest of the
                        // frame, because Destroy only takes effect at the end of the frame.
                        behaviour.enabled = false;
                    }

                    Destroy(component);
                }
            }
        }

        void Start()
        {
            // Rebuilds the parent layout at once, so the row cloned in Awake is placed without
            // waiting for the next layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform.parent as RectTransform);

            // UpdateUI runs before any listener is attached, so setting the resolution dropdown
            // here cannot reach OnResolutionSelected.
            UpdateUI();

            // setup resolution dropdow listeners
            if (GameSettings.SupportResolutionChange())
            {
                resolutionDropDown.onValueChanged.AddListener(OnResolutionSelected);
                fullScreenSwitch.onSwitchToggled.AddListener(OnFullScreenClick);
            }

            // dropdows options
            qualityDropDown.ClearOptions();
            var stringList = new List<string>(QualitySettings.names);
            qualityDropDown.AddOptions(stringList);
            // The value is set before the listener is added, so the dropdown's change callback
            // doesn't reapply the current level.
            qualityDropDown.value = QualitySettings.GetQualityLevel();
            qualityDropDown.onValueChanged.AddListener(OnQualitySelected);

            graphicsStateCaptureSwitch.Set(SaveDataSingleton<GameSettings>.ActiveSave.graphicsStateCaptureEnabled);
            graphicsStateCaptureSwitch.onSwitchToggled.AddListener(OnGraphicsStateCaptureToggled);

            // mobile only
            if (Application.isMobilePlatform)
            {
                targetFpsDropDown.ClearOptions();
                List<string> choices = new List<string> { "30", "40", "60", "120" };
                targetFpsDropDown.AddOptions(choices);
                int targetFpsSave = SaveDataSingleton<GameSettings>.ActiveSave.targetFps;
                // The saved rate is matched by its text. For example, a saved 60 selects index 2,
                // while a value not in the list, such as 45, falls back to index 1, which is 40.
                int targetFpsindex = choices.IndexOf(targetFpsSave.ToString());
                if (targetFpsindex < 0)
                {
                    targetFpsindex = 1;
                }
                targetFpsDropDown.value = targetFpsindex;
                targetFpsDropDown.onValueChanged.AddListener(OnTargetFpsSelected);
            }
        }

        /// <summary>
        /// up + down keys change the IU element value, we need to update the sreen resolution in the same time
        /// </summary>
        /// <param name="newValue"></param>
        private void OnResolutionSelected(int newValue)
        {
            // The dropdown value indexes the list rebuilt alongside the option strings, and the
            // switch's current full-screen state is kept.
            Vector2Int resolution = currentResolutionOption[newValue];
            Screen.SetResolution(resolution.x, resolution.y, fullScreenSwitch.IsToggled());
        }

        private void OnFullScreenClick(bool newValue)
        {
            // Acts only when the requested mode differs from the actual one, and uses the
            // resolution saved for that mode instead of the current size.
            if (newValue != Screen.fullScreen)
            {
                Vector2Int resolution = SaveDataSingleton<GameSettings>.ActiveSave.GetSavedResolution(newValue);
                Screen.SetResolution(resolution.x, resolution.y, newValue);
            }
        }

        /// <summary>
        /// might need to update the resolution and screen mode UI with a delay because
        /// we wait fot Screen.SetResolution to take effect
        /// </summary>
        void UpdateUI()
        {
            if (GameSettings.SupportResolutionChange())
            {
                fullScreenSwitch.Set(Screen.fullScreen);
                resolutionDropDown.ClearOptions();
                // The selection resets to index 0, and the first resolution BuildResolutionOption
                // adds is always the current Screen size.
                resolutionDropDown.AddOptions(BuildResolutionOption());
                resolutionDropDown.value = 0;
                resolutionDropDown.interactable = Screen.fullScreenMode != FullScreenMode.MaximizedWindow;
            }
        }

        List<string> BuildResolutionOption()
        {
            // The set of "WxH" strings removes duplicates, and a size enters
            // currentResolutionOption only when its string is new. For example, a 1920x1080
            // display plus the 1920x1080 standard entry yield one option.
            HashSet<string> options = new HashSet<string>();
            void AddResolution(int width, int height)
            {
                if (options.Add($"{width}x{height}"))
                {
                    currentResolutionOption.Add(new Vector2Int(width, height));
                }
            }

            currentResolutionOption = new List<Vector2Int>();
            AddResolution(Screen.width, Screen.height);

            // In maximized window mode only the current size is listed, and UpdateUI also locks
            // the dropdown.
            if (Screen.fullScreenMode != FullScreenMode.MaximizedWindow)
            {
                foreach (Display display in Display.displays)
                {
                    AddResolution(display.systemWidth, display.systemHeight);
                }

                foreach (Vector2Int resolution in standardResolutions)
                {
                    AddResolution(resolution.x, resolution.y);
                }
            }

            return options.ToList();
        }

        void LateUpdate()
        {
            if (GameSettings.SupportResolutionChange())
            {
                // Any change in size or mode restarts the wait, so a resize spread over several
                // frames triggers one rebuild. For example, a change on frame N sets 5, and with
                // nothing else changing the countdown reaches 0 and the rebuild runs on frame N+5.
                if (Screen.width != lastScreenWidth || Screen.height != lastScreenHeight || lastFullScreenMode != Screen.fullScreenMode)
                {
                    lastScreenWidth = Screen.width;
                    lastScreenHeight = Screen.height;
                    lastFullScreenMode = Screen.fullScreenMode;

                    // delay the call of OnScreenResolutionChanged() to let it time to get the resolution
                    callOnScreenResolutionChangedDelay = 5;
                }
                else if (callOnScreenResolutionChangedDelay > 0)
                {
                    callOnScreenResolutionChangedDelay--;
                }

                if (callOnScreenResolutionChangedDelay == 0)
                {
                    OnScreenResolutionChanged();
                    callOnScreenResolutionChangedDelay = -1;
                }
            }
        }

        /// <summary>
        /// something outside this script or delayed from the dropdow selection changed the graphic resolution
        /// </summary>
        private void OnScreenResolutionChanged()
        {
            UpdateUI();
        }

        /// <summary>
        /// an item from the quality dropdow is selected
        /// </summary>
        /// <param name="newQualityIndex"></param>
        private void OnQualitySelected(int newQualityIndex)
        {
            QualitySettings.SetQualityLevel(newQualityIndex);
        }

        /// <summary>
        /// an item was selected in the dropdow target fps
        /// </summary>
        /// <param name="newIndex"></param>
        private void OnTargetFpsSelected(int newIndex)
        {
            int newTargetFps = int.Parse(targetFpsDropDown.options[newIndex].text);
            Application.targetFrameRate = newTargetFps;
            SaveDataSingleton<GameSettings>.ActiveSave.targetFps = newTargetFps;
        }

        private void OnGraphicsStateCaptureToggled(bool enabled)
        {
            SaveDataSingleton<GameSettings>.ActiveSave.graphicsStateCaptureEnabled = enabled;
            // Unlike the target fps choice, which only updates the in-memory save, this change is
            // followed by ForceSave.
            SaveDataSingleton<GameSettings>.ForceSave();
        }
    }
}

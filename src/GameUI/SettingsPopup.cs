/*
 * Settings popup that wires a tutorial reset, a stored mail field and two controls built at
 * runtime. A shader-capture button is cloned from the reset-tutorial button, and its visibility is
 * re-checked every frame. A build-channel switch is cloned from a graphics settings row, only on
 * the home scene outside the editor. Toggling that switch starts a coroutine that asks the server
 * for the latest build of the chosen channel, opens its download if one is found, then sets the
 * switch back to the running build's type. Game settings are saved when the popup closes or is
 * cancelled.
 */
using EVROLIN.Inventory;
using EVROLIN.Save;
using EVROLIN.GameUI;
using System;
using System.Collections;
using System.Collections.Generic;
using GameUI;
using TMPro;
using UltimateClean;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;

namespace GameUI
{
    public class SettingsPopup : Popup
    {
        [SerializeField]
        private Button resetTutorialButton;
        [SerializeField]
        private Button backToMainMenuButton;
        [SerializeField]
        private TMP_InputField mailInputField;

        private Button shaderCaptureButton;
        private Switch buildChannelSwitch;
        private TMP_Text buildChannelLabel;
        /// <summary>
        /// True while DownloadBuildChannel runs; toggles are ignored until it finishes.
        /// </summary>
        private bool changingBuildChannel;
        /// <summary>
        /// Raised only inside ResetBuildChannelSwitch, so any onSwitchToggled caused by that Set is
        /// ignored.
        /// </summary>
        private bool suppressBuildChannelCallback;

        private const string HomeSceneName = "Home Screen";
        private const string ShaderCaptureSceneName = "Shader Collection";

        // Mirrors the server's answer for "the latest build right now".
        [Serializable]
        private class LatestBuildResponse
        {
            public string result;
            public BuildInfo.ServerBuildInfo data;
        }

        private void Awake()
        {
            HelpManager helpManager = GameManagers.TryGetManager<HelpManager>();
            CreateShaderCaptureButton(ShouldShowShaderCaptureButton());
            CreateBuildChannelSetting();
            
            // Without a HelpManager, both the tutorial reset and the back-to-main-menu button are
            // hidden.
            if (helpManager)
            {
                resetTutorialButton.onClick.AddListener(() => { helpManager.ResetHelp(); });
            }
            else
            {
                resetTutorialButton.gameObject.SetActive(false);
                backToMainMenuButton.gameObject.SetActive(false);
            }

            mailInputField.text = SaveDataSingleton<GameSettings>.ActiveSave.userMail;
            // The mail is written to the active settings when editing ends, but it is only
            // persisted by the save on close registered below.
            mailInputField.onEndEdit.AddListener((mail) => { SaveDataSingleton<GameSettings>.ActiveSave.userMail = mail; });
            onCloseOrCancel.AddListener(_ => SaveSystemManager.SaveGameSettings());
        }

        private void Update()
        {
            if (shaderCaptureButton != null)
            {
                // Visibility follows ShouldShowShaderCaptureButton every frame, so changing the
                // capture setting while the popup is open shows or hides the button.
                shaderCaptureButton.gameObject.SetActive(ShouldShowShaderCaptureButton());
            }
        }

        private static bool ShouldShowShaderCaptureButton()
        {
            // All four conditions must hold: the home scene, a debug build, device support for
            // parallel PSO creation, and the capture option enabled in settings.
            return SceneManager.GetActiveScene().name == HomeSceneName
                && Debug.isDebugBuild
                && SystemInfo.supportsParallelPSOCreation
                && SaveDataSingleton<GameSettings>.ActiveSave.graphicsStateCaptureEnabled;
        }

        private void CreateShaderCaptureButton(bool visible)
        {
            // The clone is inserted at the template's sibling index, which places it just before
            // the reset-tutorial button in the layout.
            shaderCaptureButton = Instantiate(resetTutorialButton, resetTutorialButton.transform.parent);
            shaderCaptureButton.name = "Capture Shaders Button";
            shaderCaptureButton.transform.SetSiblingIndex(resetTutorialButton.transform.GetSiblingIndex());
            // A fresh click event drops any listeners copied from the template, so a click only
            // loads the capture scene.
            shaderCaptureButton.onClick = new Button.ButtonClickedEvent();
            shaderCaptureButton.onClick.AddListener(() => { SceneManager.LoadScene(ShaderCaptureSceneName); });
            shaderCaptureButton.gameObject.SetActive(visible);

            SetPlainLabel(shaderCaptureButton.GetComponentInChildren<TMP_Text>(), "Capture shaders");
        }

        // Only offered on the home scene outside the editor, as a sibling of the settings
        // row it reuses as its template (label + switch).
        private void CreateBuildChannelSetting()
        {
            if (SceneManager.GetActiveScene().name != HomeSceneName || BuildInfo.GetBuildType() == BuildInfo.BuildType.Editor)
            {
                return;
            }
            // Passing true includes inactive children, so a hidden GraphicSettings panel can still
            // supply the row template.
            GraphicSettings graphicSettings = GetComponentInChildren<GraphicSettings>(true);
            GameObject template = graphicSettings != null ? graphicSettings.SettingRowTemplate : null;
            if (template == null)
            {
                Debug.LogWarning("[SettingsPopup] Missing settings-row template for the build-channel selector.");
                return;
            }

            GameObject row = Object.Instantiate(template, template.transform.parent);
            row.name = "Build Channel Setting";
            // Adding 1 puts the new row directly after the template.
            row.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + 1);
            row.SetActive(true);

            buildChannelLabel = row.GetComponentInChildren<TMP_Text>();
            buildChannelSwitch = row.GetComponentInChildren<Switch>();
            if (buildChannelLabel == null || buildChannelSwitch == null)
            {
                Debug.LogWarning("[SettingsPopup] The settings-row template needs a label and a switch.");
                // A row missing either the label or the switch is destroyed, so no half-built
                // control remains.
                Object.Destroy(row);
                return;
            }

            SetPlainLabel(buildChannelLabel, "Development build:");
            // The switch starts on only when the running build is Dev.
            buildChannelSwitch.Set(BuildInfo.GetBuildType() == BuildInfo.BuildType.Dev);
            buildChannelSwitch.onSwitchToggled.AddListener(OnBuildChannelToggled);
        }

        // Replaces a row's localization with a plain label (a LocalizeStringEvent would
        // otherwise refresh the text right back).
        private static void SetPlainLabel(TMP_Text label, string text)
        {
            // Components are matched by type name. Each match is disabled before the deferred
            // Destroy, so it cannot refresh the label again this frame.
            foreach (var component in label.GetComponents<Component>())
            {
                if (component != null && component.GetType().Name == "LocalizeStringEvent")
                {
                    if (component is Behaviour behaviour)
                    {
                        behaviour.enabled = false;
                    }
                    Object.Destroy(component);
                }
            }
            label.text = text;
        }

        private void OnBuildChannelToggled(bool development)
        {
            if (suppressBuildChannelCallback || changingBuildChannel)
            {
                return;
            }
            // The switch state maps to the server channel names; no request is made when the
            // choice already equals CurrentServerBuildType.
            string requested = development ? "dev" : "release";
            if (requested == BuildInfo.CurrentServerBuildType)
            {
                return;
            }
            StartCoroutine(DownloadBuildChannel(requested));
        }

        private IEnumerator DownloadBuildChannel(string requestedBuildType)
        {
            changingBuildChannel = true;
            // The switch stays locked while the request is in flight, and the final lines unlock
            // it.
            Button switchButton = buildChannelSwitch.GetComponent<Button>();
            switchButton.interactable = false;
            string channelName = requestedBuildType == "dev" ? "Development" : "Release";
            buildChannelLabel.text = $"Finding {channelName} build…";

            using (UnityWebRequest request = UnityWebRequest.Get(BuildInfo.LatestBuildInfoUrl(requestedBuildType)))
            {
                // The timeout is in seconds. A timed-out request is not Success and falls into the
                // unavailable branch.
                request.timeout = 10;
                yield return request.SendWebRequest();

                BuildInfo.ServerBuildInfo latestBuild = null;
                if (request.result == UnityWebRequest.Result.Success)
                {
                    LatestBuildResponse response = JsonUtility.FromJson<LatestBuildResponse>(request.downloadHandler.text);
                    // The data is accepted only with an OK result and a build type matching the
                    // requested channel; anything else counts as unavailable.
                    if (response != null && response.result == "OK" && response.data != null
                        && BuildInfo.MatchesServerBuildType(response.data.build_type, requestedBuildType))
                    {
                        latestBuild = response.data;
                    }
                }

                // A found build with an empty or blank download URL is treated the same as no
                // build.
                if (latestBuild != null && !string.IsNullOrWhiteSpace(latestBuild.download_url))
                {
                    buildChannelLabel.text = $"Opening {channelName} download…";
                    BuildInfo.Download(latestBuild);
                    // The wait uses real time, so it still elapses when the time scale is 0,
                    // keeping the Opening label up for a second before the switch resets.
                    yield return new WaitForSecondsRealtime(1.0f);
                    ResetBuildChannelSwitch();
                }
                else
                {
                    // request.error can be empty here when the request itself succeeded but the
                    // response did not match.
                    Debug.LogWarning($"Unable to find a {requestedBuildType} build for {BuildInfo.BranchName}/{BuildInfo.BuildTarget}: {request.error}");
                    buildChannelLabel.text = $"{channelName} build unavailable";
                    ResetBuildChannelSwitch();
                    yield return new WaitForSecondsRealtime(3.0f);
                }
            }

            // This restores the label text set in CreateBuildChannelSetting.
            buildChannelLabel.text = "Development build:";
            switchButton.interactable = true;
            changingBuildChannel = false;
        }

        /// <summary>
        /// Sets the switch back to match the running build type. The suppress flag is raised around
        /// Set so that OnBuildChannelToggled starts no new download.
        /// </summary>
        private void ResetBuildChannelSwitch()
        {
            suppressBuildChannelCallback = true;
            buildChannelSwitch.Set(BuildInfo.GetBuildType() == BuildInfo.BuildType.Dev);
            suppressBuildChannelCallback = false;
        }

    }
}

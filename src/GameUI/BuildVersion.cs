/*
 * Fills the TextMeshProUGUI on this object with either a graphics-state upload status or a build
 * description followed by the current screen resolution. Update polls the screen size and
 * fullscreen mode against values cached by UpdateText and rewrites the text only when they differ.
 * Status messages come from a static event that is subscribed only while the component is enabled.
 * They are accepted only on the Home Screen scene and outside a SettingsPopup. A non-empty status
 * replaces the build text entirely.
 */
using System;
using EVROLIN;
using EVROLIN.Save;
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;

namespace GameUI
{
    public class BuildVersion : MonoBehaviour
    {
        private TextMeshProUGUI tmp;
        private int lastScreenWidth;
        private int lastScreenHeight;
        private FullScreenMode lastFullScreenMode;
        /// <summary>
        /// When non-empty, this is shown instead of the build and resolution text.
        /// </summary>
        private string graphicsStateUploadStatus;

        private void OnEnable()
        {
            // A static event holds a reference to this handler, so it must be removed in OnDisable
            // to stop calls into a disabled or destroyed component.
            GraphicsStateCaptureUploader.UploadStatusChanged += OnGraphicsStateUploadStatusChanged;
        }

        private void OnDisable()
        {
            GraphicsStateCaptureUploader.UploadStatusChanged -= OnGraphicsStateUploadStatusChanged;
        }

        private void Start()
        {
            // OnEnable runs before Start, so the status handler can fire while tmp is still null.
            tmp = GetComponent<TextMeshProUGUI>();
            if (tmp != null)
            {
                if (CanShowGraphicsStateUploadStatus())
                {
                    // Picks up a status that was set before this component subscribed.
                    graphicsStateUploadStatus = GraphicsStateCaptureUploader.CurrentUploadStatus;
                }

                UpdateText();
            }
            else
            {
                Debug.LogError("Couln't find a TextMeshProUGUI component");
            }
        }

        void Update()
        {
            if (Screen.width != lastScreenWidth || Screen.height != lastScreenHeight ||
                lastFullScreenMode != Screen.fullScreenMode)
            {
                UpdateText();
            }
        }

        private void UpdateText()
        {
            // The screen values are cached before the status early-return, so Update does not keep
            // retriggering while a status is shown.
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
            lastFullScreenMode = Screen.fullScreenMode;

            if (!string.IsNullOrEmpty(graphicsStateUploadStatus))
            {
                tmp.text = graphicsStateUploadStatus;
                return;
            }

            string buildVersion;
            if (BuildInfo.GetBuildType() != BuildInfo.BuildType.Editor)
            {
                // For example, a Dev build on main gives "Dev - <date> - Build <n>", and any other
                // non-editor build type has no prefix.
                string channel = BuildInfo.GetBuildType() == BuildInfo.BuildType.Dev ? "Dev - " : "";
                if (BuildInfo.BranchName == "main")
                {
                    buildVersion = String.Format("{0}{1} - Build {2}", channel, BuildInfo.BuildDate,
                        BuildInfo.BuildNumber);
                }
                else
                {
                    buildVersion = String.Format("{0}{1} - {2}: Build {3}", channel, BuildInfo.BuildDate,
                        BuildInfo.BranchName,
                        BuildInfo.BuildNumber);
                }
            }
            else
            {
                // Editor builds leave out the channel and date, giving "<branch>: Build <n>".
                buildVersion = String.Format("{0}: Build {1}", BuildInfo.BranchName, BuildInfo.BuildNumber);
            }

            string resolutionString = $"{Screen.width}x{Screen.height}";
            if (GameSettings.SupportResolutionChange())
            {
                // For example, "1920x1080 : Windowed", using the FullScreenMode enum name.
                resolutionString += $" : {Screen.fullScreenMode}";
            }

            if (buildVersion != null)
            {
                tmp.text = buildVersion + " - " + resolutionString;
            }
            else
            {
                tmp.text = resolutionString;
            }
        }

        private bool CanShowGraphicsStateUploadStatus()
        {
            // Status is shown only on the Home Screen scene and never inside a SettingsPopup.
            return SceneManager.GetActiveScene().name == "Home Screen" && GetComponentInParent<SettingsPopup>() == null;
        }

        private void OnGraphicsStateUploadStatusChanged(string status)
        {
            // A rejected status is dropped, not stored.
            if (!CanShowGraphicsStateUploadStatus())
            {
                return;
            }

            graphicsStateUploadStatus = status;
            // Before Start, the status is only stored; Start then reads CurrentUploadStatus and
            // displays it.
            if (tmp != null)
            {
                UpdateText();
            }
        }
    }
}

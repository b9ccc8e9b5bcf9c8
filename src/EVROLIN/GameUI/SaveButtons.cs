/*
 * Shows a manual save button while a run save exists that isn't autosaving. Shows a load button
 * only with cheats active and some run or island save data present. Visibility is refreshed in
 * Awake and every Update. Saving forces the run save, and loading reloads the last save.
 */
using EVROLIN.Save;
using UnityEngine;
using UnityEngine.UI;

namespace EVROLIN.GameUI
{
    public class SaveButton : MonoBehaviour
    {
        [SerializeField] private GameObject loadButton;
        [SerializeField] private GameObject saveButton;

        void Awake()
        {
            UpdateIcon();
        }

        void Start()
        {
            // Either button may be unassigned; a missing reference or Button component leaves that
            // action unhooked.
            if (saveButton != null && saveButton.TryGetComponent<Button>(out Button saveButtonTmp))
            {
                saveButtonTmp.onClick.AddListener(OnSaveClick);
            }

            if (loadButton != null && loadButton.TryGetComponent<Button>(out Button loadButtonTmp))
            {
                loadButtonTmp.onClick.AddListener(OnLoadClick);
            }
        }

        private void OnSaveClick()
        {
            SaveDataSingleton<RunSaveData>.ForceSave();
        }

        private void OnLoadClick()
        {
            SaveManager.ReloadLastSave();
        }

        void Update()
        {
            UpdateIcon();
        }

        private void UpdateIcon()
        {
            if (saveButton != null)
            {
               saveButton.SetActive(SaveDataSingleton<RunSaveData>.ActiveSave != null && !SaveDataSingleton<RunSaveData>.ActiveSave.autoSave);
            }

            if (loadButton != null)
            {
                loadButton.SetActive(SaveDataSingleton<GameSettings>.ActiveSave != null && SaveDataSingleton<GameSettings>.ActiveSave.cheats.cheatsActive && (SaveDataSingleton<RunSaveData>.HasSaveData() || SaveDataSingleton<IslandSaveData>.HasSaveData()));
            }
        }
    }
}

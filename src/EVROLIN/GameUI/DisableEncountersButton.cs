/*
 * A cheat button with two roles. During a battle a click kills every monster through the battle
 * manager. Outside a battle it flips the saved disableAllEncounters flag. Each frame the button is
 * shown while cheats are active or encounters are disabled, so it stays reachable for turning
 * encounters back on, and the disabled marker mirrors the flag.
 */
using Battle;
using EVROLIN.Save;
using UnityEngine;
using UnityEngine.UI;

namespace EVROLIN.GameUI
{
    public class DisableEncountersButton : MonoBehaviour
    {
        [SerializeField] private GameObject buttonGao;
        [SerializeField] private GameObject disabled;
        private BattleManager battleManager;
        
        private void Awake()
        {
            battleManager = GameManagers.GetManager<BattleManager>();
        }

        void Start()
        {
            if (buttonGao.TryGetComponent<Button>(out Button button))
            {
                button.onClick.AddListener(OnClick);
            }
            else
            {
                Debug.LogError("Couln't find a Button component");
            }
        }

        private void OnClick()
        {
            // Battle comes first: when the click is used to end a fight, the encounter flag is
            // left untouched.
            if (battleManager.IsInBattle())
            {
                battleManager.KillAllMonsters();
                return;
            }
            
            SaveDataSingleton<GameSettings>.ActiveSave.cheats.disableAllEncounters = !SaveDataSingleton<GameSettings>.ActiveSave.cheats.disableAllEncounters;
        }

        void Update()
        {
            buttonGao.SetActive(SaveDataSingleton<GameSettings>.ActiveSave.cheats.cheatsActive || SaveDataSingleton<GameSettings>.ActiveSave.cheats.disableAllEncounters);
            disabled.SetActive(SaveDataSingleton<GameSettings>.ActiveSave.cheats.disableAllEncounters);
        }
    }
}

/*
 * Wires the toolbar buttons to camera rotation and map toggling, and shows or hides toolbar
 * elements from battle and world-map state. Awake caches the camera manager and hooks battle start
 * and end so the top-view button is visible only during a battle. Start runs after every Awake, so
 * it can rely on the cached manager; it adds the click handlers and a battle-lost handler that
 * hides the heroes and decks buttons. A seed label appears only when the world map reports a
 * forced seed, and the map button only when a mini-map generator is present.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using EVROLIN.Camera;
using EVROLIN.WorldMap;

namespace GameUI
{
    public class GameToolbar : MonoBehaviour
    {
        [SerializeField] private Button rotateLeftButton;
        [SerializeField] private Button rotateRightButton;
        [SerializeField] private Button topViewButton;
        [SerializeField] private Button mapButton;
        [SerializeField] private Button heroesButton;

        [SerializeField] private Button decksButton;
        [SerializeField] private TextMeshProUGUI forceSeedTmp;
        
        private CameraManager cameraManager;

        private void Awake()
        {
            this.cameraManager = GameManagers.GetManager<CameraManager>();
            // Stays hidden until the battle-start event fires, so the top-view toggle can only be
            // reached while a battle is running.
            this.topViewButton.gameObject.SetActive(false);

            GameManagers.GetManager<Battle.BattleManager>().onBattleStart.AddListener(
                () => { this.topViewButton.gameObject.SetActive(true); });
            GameManagers.GetManager<Battle.BattleManager>().onBattleEnd.AddListener(
                () => { this.topViewButton.gameObject.SetActive(false); });
        }

        private void Start()
        {
            this.rotateLeftButton.onClick.AddListener(() => { this.cameraManager.RotateLeft(); });
            this.rotateRightButton.onClick.AddListener(() => { this.cameraManager.RotateRight(); });
            this.topViewButton.onClick.AddListener(this.OnTopViewClick);

            GameManagers.GetManager<Battle.BattleManager>().onBattleLost.AddListener(this.OnBattleLost);
            
            // The seed label and map button are optional in the prefab; when they are left
            // unassigned, their setup is skipped.
            if (this.forceSeedTmp != null)
            {
                var forcedSeed = GameManagers.WorldMap.GetComponent<WorldMapComponent>().ForceSeed;
                if (forcedSeed.IsSet())
                {
                    this.forceSeedTmp.text = $"Freezed Seed: {forcedSeed.GlobalSeed}";
                    this.forceSeedTmp.gameObject.SetActive(true);
                }
                else
                {
                    this.forceSeedTmp.gameObject.SetActive(false);
                }
            }

            if (this.mapButton != null)
            {
                // Visibility follows whether the world map object carries a MiniMapGenerator
                // component.
                this.mapButton.gameObject.SetActive(GameManagers.WorldMap.GetComponent<MiniMapGenerator>() != null);
            }
        }

        private void OnBattleLost()
        {
            this.heroesButton.gameObject.SetActive(false);
            this.decksButton.gameObject.SetActive(false);
        }

        private void OnTopViewClick()
        {
            GameManagers.GetManager<CameraManager>().ToggleMap();
        }
    }
}

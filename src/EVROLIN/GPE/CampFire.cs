/*
 * Runs a campfire on the world map: its lit or used state, the rest hours that can be spent while
 * it is lit, and recruiting or dismissing heroes who wait there. Whether a fire is used and
 * whether its owner was recruited are both stored in the run save under the fire's tile
 * coordinates, so they survive reloads. OnEnable sets the effects to match the lit state and may
 * spawn a pooled wandering hero. Interaction opens a recruit popup once, then the campfire popup,
 * which calls back into TryUseHours, RecruitHero and DismissHero. Leave consumes the fire through
 * Use only if some hours were spent.
 */
using GameUI;
using EVROLIN.WorldMap;
using UnityEngine;
using CardEngine;
using EVROLIN.Save;
using System.Collections.Generic;
using System;
using Battle;

namespace EVROLIN.GPE
{
    [RequireComponent(typeof(InteractionComponent))]
    public class CampFire : MonoBehaviour
    {
        public CampFireType CampFireType => campFireType;
        /// <summary>
        /// An unlit fire reports 0 hours; a lit one reports the current value of the rest-duration
        /// attribute, which TryUseHours lowers and Use resets.
        /// </summary>
        public int HoursLeft { get { if (IsLight() == false) return 0; return progressionManager.ExplorationAttributes.GetCurrentValue<int>(GlobalSettings.GameplayAttributes.campRestDuration); } }

        [SerializeField]
        private CampFirePopup campFirePopup;
        [SerializeField]
        private RecruitHeroPopup recruitHeroPopup;
        [SerializeField, PrefabWithComponentPicker]
        private DaysOnTheIslandPopup daysOnTheIslandPopup;
        [SerializeField]
        private CampFireType campFireType;
        [SerializeField]
        private GameObject wanderingHeroesSpawnPoint;

        private InteractionComponent interactionComponent;
        private TypedCoordinates<TileCoordinates> campCoordinates;
        /// <summary>
        /// Pooled instance of the wandering hero spawned at this fire; RecruitHero compares against
        /// it to mark the fire as recruited.
        /// </summary>
        private GameObject campFireOwner;
        /// <summary>
        /// Heroes offered at this fire: the spawned owner plus any hero dismissed here; every one
        /// of them is returned to its pool in OnDisable.
        /// </summary>
        private readonly List<Hero> campingHeroes = new List<Hero>();
        private WorldMapComponent worldMap;
        private Progression.ProgressionManager progressionManager;
        private CampFirePopup campFirePopupInstance;
        /// <summary>
        /// One-shot flag that makes the next interaction open the recruit popup before the campfire
        /// popup.
        /// </summary>
        private bool showRecruitHeroPopup = false;
        /// <summary>
        /// Set by a successful TryUseHours; Leave marks the fire as used only when this is true.
        /// </summary>
        private bool hasUsedSomeHours = false;

        private void Awake()
        {
            this.worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
            this.interactionComponent = GetComponent<InteractionComponent>();
            this.interactionComponent.onStartInteraction.AddListener(OnStartInteraction);

            this.progressionManager = GameManagers.GetManager<Progression.ProgressionManager>();
        }


        public void OnEnable()
        {
            this.campCoordinates = this.worldMap.ConvertToTileCoordinates(this.transform.position);
            bool isLight = IsLight();
            this.ActivateFx(isLight);


            ContentDispatchTarget contentDispatchTarget;
            // A hero is spawned only for camping-hero fires whose owner has not been recruited yet
            // and that carry a dispatch target to read the hero prefab from.
            if (campFireType == CampFireType.CampingHeroes &&
                SaveDataSingleton<RunSaveData>.ActiveSave.recruitedCampFires.Contains(this.campCoordinates) == false &&
                this.TryGetComponent(out contentDispatchTarget))
            {
                Hero hero = this.worldMap.GetDispatchedData<Hero>(contentDispatchTarget);


                // The pooled instance is parented to the map and moved to the spawn point before
                // being activated below.
                this.campFireOwner = GameManagers.GetManager<PrefabPools>().GetFromPool(hero.gameObject, true);
                this.campFireOwner.transform.parent = worldMap.transform;
                this.campFireOwner.transform.SetPositionAndRotation(this.wanderingHeroesSpawnPoint.transform.position, this.wanderingHeroesSpawnPoint.transform.rotation);

                if (campFireOwner.TryGetComponent(out Hero campingHero))
                {
                    campingHero.SetHeroType(Hero.HeroType.CampingHero);
                    campingHero.GenerateDeckID();
                    this.campingHeroes.Add(campingHero);
                }

                // The recruit popup is offered only if a prefab is assigned.
                showRecruitHeroPopup = recruitHeroPopup != null;
                this.campFireOwner.SetActive(true);
            }
        }

        public bool IsLight()
        {
            return SaveDataSingleton<RunSaveData>.ActiveSave.usedCampFires.Contains(this.campCoordinates) == false;
        }

        public void OnDisable()
        {
            this.ActivateFx(false);

            foreach (Hero hero in this.campingHeroes)
            {
                // Heroes go back to their pool rather than being destroyed, and the list is
                // cleared so the next OnEnable starts empty.
                hero.GetComponent<PoolablePrefab>().ReturnToPool();
            }
            this.campingHeroes.Clear();
        }


        public void Leave()
        {
            if (this.interactionComponent)
            {
                // Ends any running interaction before the fire state is saved.
                this.interactionComponent.CancelInteraction(null);
            }
            if (hasUsedSomeHours == true)
            {
                Use();
            }
            // The run is saved on every leave, whether or not the fire was consumed.
            SaveDataSingleton<RunSaveData>.AutoSave();
        }
        public bool Use()
        {
            this.ActivateFx(false);

            // The add reports whether the coordinates were newly added, so all of the
            // day-advancing effects below happen at most once per fire until Relight removes them.
            if (SaveDataSingleton<RunSaveData>.ActiveSave.usedCampFires.Add(this.campCoordinates))
            {
                SaveDataSingleton<RunSaveData>.ActiveSave.numberOfDaysSpentOnTheIsland++;
                SaveDataSingleton<RunSaveData>.ActiveSave.numberOfBattleWonToday = 0;

                // Permanently adds 1 to the base value of the upgraded-card chance for each new
                // day.
                GameplayAttributes.FloatModifier upgradedCardModifier = new GameplayAttributes.FloatModifier(GlobalSettings.GameplayAttributes.chancesOfUpgradedCards,
                                                                                1,
                                                                                GameplayAttributes.ValueOperation.Add,
                                                                                GameplayAttributes.Modifier.Target.BaseValue,
                                                                                GameplayAttributes.LifeSpan.Permanent,
                                                                                1,
                                                                                GameplayAttributes.Modifier.Category.Neutral);

                GameManagers.GetManager<BattleManager>().AttributesComponent.AddModifier(upgradedCardModifier);
                worldMap.ResetEncounters();
                MiniMapGenerator minimapGenerator = worldMap.GetComponent<MiniMapGenerator>();
                if (minimapGenerator)
                {
                    minimapGenerator.DrawUnclearedFog();
                }

                if (daysOnTheIslandPopup)
                {
                    Popup.CreateAndOpen(daysOnTheIslandPopup);
                }

                // Clearing the rest-duration modifiers restores the full hours for the next lit
                // fire.
                this.progressionManager.ExplorationAttributes.ClearModifiers(GlobalSettings.GameplayAttributes.campRestDuration);

                return true;
            }
            return false;
        }

        public bool TryUseHours(int hours)
        {
            // For example, with 8 hours left, TryUseHours(3) adds a permanent -3 modifier to the
            // current value, leaving 5; a request for 9 is refused.
            if (HoursLeft >= hours)
            {
                hasUsedSomeHours = true;
                this.progressionManager.ExplorationAttributes.AddModifier(
                    new GameplayAttributes.IntModifier(GlobalSettings.GameplayAttributes.campRestDuration, -hours,
                    GameplayAttributes.ValueOperation.Add,
                    GameplayAttributes.Modifier.Target.CurrentValue,
                    GameplayAttributes.LifeSpan.Permanent,
                    1,
                    GameplayAttributes.Modifier.Category.Neutral)
                    );

                return true;
            }

            // A refused request shakes the popup's clock as feedback; this uses the instance
            // created by OpenCampFirePopup.
            campFirePopupInstance.PunchClock();
            return false;
        }

        public bool HasHoursLeft(int hours)
        {
            return HoursLeft >= hours;
        }
        public void PunchClock()
        {
            campFirePopupInstance.PunchClock();
        }
        private void ActivateFx(bool state)
        {
            // Every particle system and light under this object is switched together.
            ParticleSystem[] particleSystems = GetComponentsInChildren<ParticleSystem>();

            foreach (ParticleSystem particleSystem in particleSystems)
            {
                if (state == false)
                {
                    particleSystem.Stop();
                }
                else
                {
                    particleSystem.Play();
                }
            }

            Light[] lights = GetComponentsInChildren<Light>();
            foreach (Light light in lights)
            {
                light.enabled = state;
            }
        }

        private void OnStartInteraction(GameObject gao)
        {
            if (this.campFirePopup != null)
            {
                if (this.showRecruitHeroPopup)
                {
                    // The first camping hero is the one spawned in OnEnable, since the list was
                    // empty before it.
                    Hero wanderingHero = campingHeroes[0];
                    Popup popup = Popup.CreateAndOpen(this.recruitHeroPopup, new RecruitHeroPopupParameters()
                    {
                        wanderingHero = wanderingHero,
                        recruitAction = (heroToRecruit, heroToDismiss, transfertDeck) => RecruitHero(heroToRecruit, heroToDismiss, transfertDeck),
                    });

                    // Closing or cancelling the recruit popup leads straight into the campfire
                    // popup.
                    popup.onCloseOrCancel.AddListener((_) => OpenCampFirePopup());
                    this.showRecruitHeroPopup = false;
                }
                else if(this.campFirePopup != null)
                {
                    OpenCampFirePopup();
                }
            }


        }

        private void OpenCampFirePopup()
        {
            // The popup is handed the live list, so recruiting or dismissing through it changes
            // the heroes it shows.
            this.campFirePopupInstance = Popup.CreateAndOpen(this.campFirePopup, new CampFirePopupPopupParameters()
            {
                heroesWaitingAtCampFire = campingHeroes,
                campFire = this
            });
        }

        public bool RecruitHero(Hero heroToRecruit, Hero heroToDismiss, bool transfertDeck)
        {
            if (heroToDismiss != null)
            {
                // Only permanent cards that the recruit could play are moved from the dismissed
                // hero's deck into the recruit's.
                if (transfertDeck)
                {
                    GameManagers.GetManager<DecksManager>().TransfertCardsBetweenDecks(heroToDismiss.DeckID, heroToRecruit.DeckID,
                                                                                        CardInstanceType.PermanentCard,
                                                                                        (cardToTransfert) => cardToTransfert.IsPotentiallyPlayableBy(heroToRecruit));
                }

                DismissHero(heroToDismiss);
            }

            if (this.campingHeroes.Contains(heroToRecruit))
            {
                // Recruiting the fire's own hero is saved, so OnEnable will not spawn that hero
                // here again.
                if (heroToRecruit.gameObject == this.campFireOwner)
                {
                    SaveDataSingleton<RunSaveData>.ActiveSave.recruitedCampFires.Add(this.campCoordinates);
                }

                this.campingHeroes.Remove(heroToRecruit);
                this.progressionManager.RecruitHero(heroToRecruit);
                return true;
            }

            // The dismissal above has already happened even when this returns false.
            return false;
        }

        public bool DismissHero(Hero hero)
        {
            this.progressionManager.DismissHero(hero, Hero.HeroType.CampingHero);

            // The dismissed hero stays at this fire and can be recruited back.
            campingHeroes.Add(hero);

            return true;
        }

        public void Relight()
        {
            hasUsedSomeHours = false;
            ActivateFx(true);
            // Removing the coordinates makes IsLight true again and lets Use advance the day once
            // more.
            SaveDataSingleton<RunSaveData>.ActiveSave.usedCampFires.Remove(this.campCoordinates);
        }

    }
}

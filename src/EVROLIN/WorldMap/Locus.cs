/*
 * Defines Locus, a component registered with its parent WorldMapComponent while enabled, whose
 * radius sets which sectors around it are in range. Subclasses vary that radius with game state.
 * CameraLocus drops to 0 during an unfinished battle and grows as the camera tilts, and
 * InteractionLocus is active only while its interaction runs. PlayerLocus counts only for heroes
 * in the group and shrinks to one sector when a battle is in its sector. LocusPreloader parks
 * objects under a hidden waiting area until its locus's sector is loaded, then restores their
 * parents, fires their callbacks and destroys itself.
 */
using System.Collections.Generic;
using UnityEngine;
using EVROLIN.GPE;

namespace EVROLIN.WorldMap
{
    public class CameraLocus : Locus
    {
        Battle.BattleManager battleManager;
        Camera.CameraManager cameraManager;

        void Awake()
        {
            battleManager = GameManagers.TryGetManager<Battle.BattleManager>();
            cameraManager = GameManagers.TryGetManager<Camera.CameraManager>();
        }

        public override int Radius
        {
            get
            {
                if (battleManager != null && battleManager.IsInBattle() && !battleManager.IsBattleEnded())
                {
                    return 0;
                }

                var radius = this.radius;

                if (cameraManager)
                {
                    float verticalRotation = cameraManager.GetTargetVerticalRotation();
                    // Below 40 adds one sector and below 25 adds two; for example, base radius 2
                    // with rotation 20 gives 4.
                    if (verticalRotation < 40)
                    {
                        radius++;
                    }
                    if (verticalRotation < 25)
                    {
                        radius++;
                    }
                }
                return radius;
            }
        }
    }

    public class InteractionLocus : Locus
    {
        /// <summary>
        /// Radius used only while the attached InteractionComponent reports an interaction;
        /// otherwise the radius is 0.
        /// </summary>
        [SerializeField] int locusSize = 5;
        InteractionComponent interactionComponent;

        void Awake()
        {
            interactionComponent = GetComponent<InteractionComponent>();
        }

        public override int Radius
        {
            get
            {
                if (!interactionComponent.IsInteracting())
                {
                    return 0;
                }
                return locusSize;
            }
        }
    }

    public class Locus : MonoBehaviour, ILocus
    {
        [SerializeField] protected bool spawnEncounters = false;
        /// <summary>
        /// Default 1 covers only the locus's own sector. ChangeRadius overwrites it, and subclass
        /// Radius getters may return other values.
        /// </summary>
        [SerializeField] protected int radius = 1;

        WorldMapComponent worldMap;
        Sector currentSector;

        public virtual Vector3 Position => transform.position;

        public void ChangeRadius(int newRadius)
        {
            this.radius = newRadius;
        }

        /// <summary>
        /// Depends on worldMap, which is set in OnEnable, and looks the sector up from Position on
        /// every call.
        /// </summary>
        public Sector GetActualSector()
        {
            return worldMap.GetSector(Position);
        }

        public virtual bool DiscoverSectors => false;
        public virtual bool SpawnEncounters => spawnEncounters;

        public virtual int Radius => radius;
        public virtual int DiscoveringRadius => 0;

        public string Name => this.gameObject.name;

        /// <summary>
        /// The world map must be a parent of the locus; otherwise an error is logged and the locus
        /// stays unregistered.
        /// </summary>
        void OnEnable()
        {
            worldMap = GetComponentInParent<WorldMapComponent>();
            if (worldMap == null)
            {
                Debug.LogError("Can't find the WorldMap in the Hieararchy");
                return;
            }

            worldMap.RegisterLocus(this);
        }

        void OnDisable()
        {
            if (worldMap != null)
            {
                worldMap.UnRegisterLocus(this);
            }
        }

        /// <summary>
        /// returns the list of Sector in a radius around the locus position
        /// A radius of 0 will result in no Sector are revealed
        /// A radius of one will result only in the revealation of the sector the locus is in
        /// A radius of two will result in the actual sector + the 8 sectors around it
        /// and so on
        /// </summary>
        /// <param name="sectors"></param>
        public void GetLocusSectors(HashSet<Sector> sectors)
        {
            // Read once so the whole computation uses one value even though subclass getters
            // depend on game state.
            int actualRadius = Radius;

            if (actualRadius > 0)
            {
                // optimization : avoid GetSector() if we know the position is inside a radius of 0 (the actualSector)
                if (actualRadius == 1)
                {
                    // Radius 1 looks the sector up on every call, while larger radii reuse the
                    // cached sector until Position leaves it.
                    currentSector = GetActualSector();
                }
                else if (currentSector == null || !worldMap.IsInsideSector(currentSector, Position))
                {
                    currentSector = worldMap.GetSector(transform.position);
                }

                if (currentSector)
                {
                    sectors.Add(currentSector);

                    if (actualRadius > 1)
                    {
                        // Passes actualRadius - 1 as the ring count, so radius 3 adds sectors up
                        // to two steps around the current one.
                        worldMap.GetAdjancentSectors(currentSector.Coordinates, actualRadius - 1, sectors);
                    }
                }
                else
                {
                    Debug.LogWarning("Your Locus seems outside of the world");
                }
            }
        }
    }

    public class PlayerLocus : Locus
    {
        [SerializeField] int discoveringRadius;

        Battle.BattleManager battleManager;
        CharactersManager charactersManager;
        Hero hero;

        public override bool DiscoverSectors => IsPartOfTheGroup();
        public override int DiscoveringRadius => discoveringRadius;
        /// <summary>
        /// Encounters spawn only for a hero in the group, with spawnEncounters set and the main
        /// hero alive.
        /// </summary>
        public override bool SpawnEncounters => IsPartOfTheGroup() && spawnEncounters && charactersManager && charactersManager.IsMainHeroAlive();

        void Awake()
        {
            charactersManager = GameManagers.TryGetManager<CharactersManager>();
            battleManager = GameManagers.TryGetManager<Battle.BattleManager>();
            hero = GetComponent<Hero>();
        }

        bool IsPartOfTheGroup()
        {
            return hero != null && hero.IsPartOfTheGroup();
        }

        public override int Radius
        {
            get
            {
                if (!IsPartOfTheGroup())
                {
                    return 0;
                }

                // During an unfinished battle in the hero's own sector the radius is 1, so only
                // that sector stays in range.
                if (battleManager != null && battleManager.IsInBattle() && !battleManager.IsBattleEnded() &&
                    battleManager.BattleSector == GetActualSector())
                {
                    return 1;
                }
                return radius;
            }
        }

    }

    public class LocusPreloader : MonoBehaviour
    {
        [SerializeField] GameObject waitingArea;

        Locus locus;
        WorldMapComponent worldMap;

        class WaitingAreaInfo
        {
            public Transform previousParent;
            public System.Action onLeaveWaitingArea;
        }

        Dictionary<GameObject, WaitingAreaInfo> gaoWaiting = new Dictionary<GameObject, WaitingAreaInfo>();

        void Awake()
        {
            locus = GetComponent<Locus>();
            worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
            // Hiding the area keeps every parked object inactive in the hierarchy until it is
            // released.
            waitingArea.SetActive(false);
        }

        private void OnEnable()
        {
            worldMap.RegisterLocusPreloader(this);
        }

        private void OnDisable()
        {
            worldMap.UnregisterLocusPreloader(this);
        }

        void Start()
        {
            // If the locus's sector is already active, objects are released at once; otherwise
            // release waits for that sector's load event.
            if (locus.GetActualSector() != null && locus.GetActualSector().gameObject.activeInHierarchy)
            {
                ClearWaitingArea();
            }
            else
            {
                worldMap.onSectorLoaded.AddListener(OnSectorLoaded);
            }
        }

        void OnSectorLoaded(Sector sector)
        {
            if (sector == locus.GetActualSector())
            {
                ClearWaitingArea();
                worldMap.onSectorLoaded.RemoveListener(OnSectorLoaded);
            }
        }

        void ClearWaitingArea()
        {
            foreach (var gao in gaoWaiting)
            {
                gao.Key.transform.SetParent(gao.Value.previousParent);
                gao.Value.onLeaveWaitingArea?.Invoke();
            }

            // Destroying the preloader also disables it, and OnDisable unregisters it from the
            // world map.
            Destroy(this.gameObject);
        }

        public void AddToWaitingArea(GameObject gao, System.Action onLeaveWaitingArea = null)
        {
            // Parking is only allowed before Start, since Start may release the area immediately.
            // Adding the same object twice throws from Dictionary.Add.
            if (!this.didStart)
            {
                gaoWaiting.Add(gao, new WaitingAreaInfo
                {
                    previousParent = gao.transform.parent,
                    onLeaveWaitingArea = onLeaveWaitingArea,
                });
                gao.transform.SetParent(waitingArea.transform);
            }
            else
            {
                Debug.LogError("Can't add to waiting area after the preloader has started");
            }
        }
    }
}

/*
 * Holds a weapon filter by hand and category, and an icon placed on a navigation cell. The icon is
 * lifted and enlarged when characters stand on that cell, and it spins around its vertical axis.
 * CellIcon fetches the grid component in OnEnable, which SetNavigationNode relies on. Its cached
 * node is cleared on disable, so the next assignment always recomputes placement.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Pool;
using EVROLIN.Navigation;


namespace EVROLIN.GameUI 
{
    /// <summary>
    /// A weapon's own Any hand passes the hand test; category defaults to AllWeapons.
    /// </summary>
    public class WeaponContraints
    {
        public HeroWeapon.Hand           hand;
        public HeroWeapon.CategoryFlags  category = HeroWeapon.CategoryFlags.AllWeapons;

        public WeaponDisplay otherHandDisplay;

        public bool MatchAllConstraints(HeroWeapon weapon)
        {
            return MatchHandConstraint(weapon) && MatchCategoryConstraint(weapon);
        }

        public bool MatchHandConstraint(HeroWeapon weapon)
        {
            // Only the weapon's Any acts as a wildcard. A constraint hand of Any matches only
            // weapons that are also Any.
            return weapon.hand == HeroWeapon.Hand.Any  || // Unspecified.
                   hand == weapon.hand;
        }

        public bool MatchCategoryConstraint(HeroWeapon weapon)
        {
            return weapon.MatchFilter(category);
        }
    }

    public class CellIcon : MonoBehaviour
    {
        [SerializeField] [Unit(Units.RotationsPerSecond)] 
        private float         rotationSpeed;
        [SerializeField] GameObject iconRoot;
        private float         timeForFullRotation = -1f;
        private NavigationNode parentNode;
        private WorldMapNavigationGridComponent worldMapNavigationGridComponent;

        /// <summary>
        /// Repeated calls with the same node do nothing.
        /// </summary>
        public void SetNavigationNode(NavigationNode node)
        {
            if (node != parentNode)
            {
                parentNode = node;

                // The node is passed by ref, so the grid may replace it before anchors are
                // queried.
                worldMapNavigationGridComponent.AssignToMyGrid(ref parentNode);

                var   maxHeight = 0.0f;
                float scale     = 1.0f;
                // The icon is raised to the tallest character's height and scaled to 1.5 if any
                // character with positive height is found. Otherwise it stays at height 0 and
                // scale 1.
                using (ListPool<CharacterBounds>.Get(out var charBounds))
                {
                    parentNode.FindAnchorsWithComponent( charBounds ); 
                    foreach (var bounds in charBounds)
                    {
                        if (bounds != null && bounds.GetCharacterHeight() > maxHeight)
                        {
                            maxHeight = bounds.GetCharacterHeight(); 
                            scale     = 1.5f;
                        }
                    }
                }

                // Center of bounds is too high, so the icon floats too far above the heads.
                iconRoot.transform.localPosition = new Vector3( 0.0f, maxHeight, 0.0f);
                iconRoot.transform.localScale    = Vector3.one * scale;
            }
        }
        void OnEnable()
        {
            // For example, a speed of 90 gives a 4-second period. A negative speed gives a
            // negative period, which Update treats as no rotation.
            timeForFullRotation              = 360.0f / rotationSpeed;
            iconRoot.transform.localScale    = Vector3.one;
            worldMapNavigationGridComponent  = GameManagers.WorldMap.GetComponent<WorldMapNavigationGridComponent>();
        }

        void OnDisable()
        {
            parentNode = NavigationNode.invalid;
        }

        void Update()
        {
            if(timeForFullRotation > 0.0f)
            {
                // Taking time modulo the period keeps the angle within one turn. At speed 90 and 5
                // s, 5 % 4 = 1 gives 90 degrees; x and z are kept as they are.
                iconRoot.transform.localEulerAngles = new( 
                     iconRoot.transform.localEulerAngles.x, rotationSpeed * (Time.time % timeForFullRotation), iconRoot.transform.localEulerAngles.z );
            }
        }
    }
}

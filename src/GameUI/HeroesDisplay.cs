/*
 * Builds one hero display from a template for each hero in the battle group, with dismiss allowed,
 * under the scroll content.
 */
using UnityEngine;

namespace GameUI
{
    public class HeroesDisplay : MonoBehaviour
    {
        [SerializeField] private GameObject heroTemplate;
        [SerializeField] private Transform viewportContent;

        private void Start()
        {
            foreach(var hero in GameManagers.GetManager<CharactersManager>().Heroes)
            {
                
                if (hero.IsPartOfTheBattleGroup())
                {
                    var go = Instantiate(this.heroTemplate, this.viewportContent);
                    // The HeroDisplay can sit on a child of the template, hence the search in
                    // children.
                    go.GetComponentInChildren<HeroDisplay>().Setup(hero, true);
                }
            }
        }

        private void Update()
        {
        }
    }
}

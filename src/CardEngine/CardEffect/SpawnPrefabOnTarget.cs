/*
 * Synchronously places the configured prefab on the world map at the position and rotation of the
 * cell of each target that meets the target condition. The effect declares support for target
 * conditions and no preview support.
 */
using System;
using EVROLIN.WorldMap;
using UnityEngine;

namespace CardEngine.CardEffect
{
	/// <summary>
	/// LD : LGD_CardsEffect n°21
	/// </summary>
    [Serializable]
    public class SpawnPrefabOnTarget : CardEffectBase
    {
	    [SerializeField] private GameObject prefabToSpawn;
	    
	    public override bool SupportTargetCondition => true;
	    public override bool SupportPreview => false;

	    protected override void OnApplyEffectImmediate(CardEffectContext cardEffectContext, PreviewContext previewContext)
	    {
		    // The world map component is fetched once and reused for every target.
		    WorldMapComponent wmc = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
		    
		    foreach (var target in cardEffectContext.targets.targets)
		    {
			    if (FullFillTargetCondition(cardEffectContext, target))
			    {
				    wmc.AddPrefabToWorldMap(prefabToSpawn, target.cell.GetPosition(), target.cell.GetRotation(), false);
			    }
		    }
	    }
    }
}

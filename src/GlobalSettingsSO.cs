/*
 * Asset created from the asset menu that gathers prefab references, landmark types and layer
 * values in one place for editing.
 */
using UnityEngine;
using UnityEngine.UI;
using EVROLIN.WorldMap;
using Sirenix.OdinInspector;
using EVROLIN.GPE;
using EVROLIN.GameUI;

[CreateAssetMenu(fileName = "GlobalSettings", menuName = "Shining Legacy/Global Settings")]
public class GlobalSettingsSO : ScriptableObject
{
    #region PROPERTIES
    
    public FloodFillTile floodFillPrefab;
    public CurrentSelectedGaoFeedback characterSelectionTilePrefab;
    public PreviewCharacter mentalRepresentation;
    public LocusPreloader locusPreloaderPrefab;
    public GameObject previewWeapon;
    public GameObject staticPreviewAnchor;
    /// <summary>
    /// These layer values are plain ints, and LayerAttribute only changes how they are picked in
    /// the inspector.
    /// </summary>
    [SerializeField, LayerAttribute] public int charactersLayer;
    [SerializeField, LayerAttribute] public int losOccluderLayer;
    [SerializeField, LayerAttribute] public int charactersPreviewLayer;
    [SerializeField] public LightBeam activationCrystalsLightBeamPrefab;
    /// <summary>
    /// This field has no SerializeField, unlike the layer fields above, but Unity still serializes
    /// it because it is public.
    /// </summary>
    [LayerAttribute] public int selectionColliderLayer;
    public LandmarkType endingStatue;
    public LandmarkType portal;
    public DebugTile debugTilePrefab;

    #endregion
}

/*
 * Drives one flood-fill tile: a red or blue tile, a breadcrumb marker and the child walls, with
 * highlighting done by overriding the tile material's alpha. Each enable resets walls, breadcrumb,
 * tile and highlight. AddWall then records which walls to show, and they appear only on the next
 * DisplayTile with a visible style.
 */
using System;
using TMPro;
using UnityEngine;
using EVROLIN.Navigation;


namespace EVROLIN.GameUI 
{
    public class FloodFillTile : MonoBehaviour
    {
        public enum TileStyle
        {
            Red,
            Blue,
            Hidden
        }
        
        public GameObject   walls;
        public GameObject   redTile;
        public GameObject   blueTile;
        public GameObject   breadCrums;
        public float        blueTileHighlightAlpha = 0.7f;
        public float        redTileHighlightAlpha = 0.85f;
        private float       redTileDefaultAlpha;
        private float       blueTileDefaultAlpha;

        // Set by FloodFillArea
        [NonSerialized] public NavigationNode cell;

        /// <summary>
        /// One flag per wall child, matched by index; DisplayTile reads one for each child of
        /// walls.
        /// </summary>
        readonly bool[]   activatedWalls = new bool[4];

        void Awake()
        {
            // Default alphas are read once so SetHighlighted(false) can restore them.
            redTileDefaultAlpha  = redTile.GetComponentInChildren<Renderer>().material.GetColor("_BaseColor").a;
            blueTileDefaultAlpha = blueTile.GetComponentInChildren<Renderer>().material.GetColor("_BaseColor").a;
        }

        void OnEnable()
        {
            for( int i = 0; i < activatedWalls.Length; i++ )
                activatedWalls[i] = false;

            DisplayBreadCrums( false );
            DisplayTile( TileStyle.Hidden );
            SetHighlighted( false );
        }

        public void DisplayBreadCrums( bool show ){
            breadCrums.SetActive( show );
        }

        /// <summary>
        /// Red shows redTile. Blue and Hidden both pick blueTile, and Hidden then deactivates it,
        /// so Hidden turns off both tiles and every wall.
        /// </summary>
        public void DisplayTile( TileStyle tileStyle = TileStyle.Blue )
        {
            var display = tileStyle == TileStyle.Red ? redTile : blueTile;
            var hide    = tileStyle == TileStyle.Red ? blueTile : redTile;
            display.SetActive( tileStyle != TileStyle.Hidden );
            hide.SetActive( false );

            for( int i = 0; i < walls.transform.childCount; i++ )
            {
                var wall = walls.transform.GetChild( i );
                wall.gameObject.SetActive( tileStyle != TileStyle.Hidden && activatedWalls[i] );
            }
            
        }

        /// <summary>
        /// Only records the flag; the wall appears on the next DisplayTile.
        /// </summary>
        public void AddWall( int i )
        {
            activatedWalls[i] = true;
        }

        public void SetHighlighted( bool highlighted )
        {
            // A property block overrides _BaseColor with the material's RGB and the new alpha.
            // Both tiles are updated even when inactive, so the highlight carries over when the
            // style switches.
            void UpdateAlpha( GameObject gao, float alpha ) 
            {
                var renderer = gao.GetComponentInChildren<Renderer>();
                MaterialPropertyBlock block = new();
                Color color  = renderer.material.GetColor("_BaseColor");
                color.a      = alpha;
                block.SetColor("_BaseColor", color );
                renderer.SetPropertyBlock( block );
            }
            UpdateAlpha( redTile,  highlighted ? redTileHighlightAlpha  : redTileDefaultAlpha );
            UpdateAlpha( blueTile, highlighted ? blueTileHighlightAlpha : blueTileDefaultAlpha );
        }
    }
}

/*
 * Builds the minimap textures exposed through the public properties: a static terrain image with
 * one pixel per tile, two fog layers and an overlay of light beams. Awake caches the world map and
 * progression manager. Start must then fetch the hole mask before any fog is drawn, because every
 * hole stamped by ApplyMask uses its size. Each fog layer starts as a copy of the fog image, then
 * gets a hole over every sector the active save counts as charted or cleared, and later sector
 * events add one hole each. Crystal activation redraws the whole beam overlay from scratch.
 */
using System;
using UnityEngine;
using EVROLIN.DebugGUI;
using EVROLIN.Progression;
using EVROLIN.Save;

namespace EVROLIN.WorldMap
{
    public class MiniMapGenerator : MonoBehaviour, IDrawDebugGUI
    {
        private enum RotationMode
        {
            NoRotation,
            Only90Degrees,
            AnyAngle
        }

        [SerializeField] private Material lightBeamMaterial;
        [SerializeField] private Texture fogImage;
        [SerializeField] private Material holeMaskMaterial;
        /// <summary>
        /// Chooses how ApplyMask turns each stamped hole; the angle is sent to the mask material
        /// before each draw.
        /// </summary>
        [SerializeField] private RotationMode holeRotationMode = RotationMode.NoRotation;
        [SerializeField] private Color waterColor = Color.blue;
        /// <summary>
        /// Land shading amount: a tile at the very top or bottom of the height range shifts each
        /// colour channel by half of this value.
        /// </summary>
        [SerializeField] private float gradiantStrenght = 0.3f;
        [SerializeField] private Color lightBeamColor = Color.cyan;
        [SerializeField] private float lightBeamWidth = 6;
        /// <summary>
        /// Overlay scale over the terrain image; CreateOverlayRenderTexture clamps it to 1..16 and
        /// writes it back, so beam positions and widths use the clamped value.
        /// </summary>
        [SerializeField] private int overlayResolutionMultiplier = 4;
        /// <summary>
        /// Fog pixels along one sector edge, independent of PixelPerSector; at 32, a 10 by 8 sector
        /// map gives a 320 by 256 fog layer.
        /// </summary>
        [SerializeField] private int fogPixelPerSector = 32;

        private RenderTexture unchartedFogRenderTexture;
        private RenderTexture unclearedFogRenderTexture;
        private RenderTexture miniMapOverlayRenderTexture;
        private WorldMapComponent worldMap;
        private Texture miniMap;
        private Texture holeMask;
        private ProgressionManager progressionManager;

        public Texture MiniMap => miniMap;
        public Texture MiniMapOverlay => miniMapOverlayRenderTexture;
        public Texture UnclearedFogTexture => unclearedFogRenderTexture;
        public Texture UnchartedFogTexture => unchartedFogRenderTexture;
        /// <summary>
        /// Minimap pixels per sector edge; with PixelPerTile fixed at 1 this equals SectorSize. It
        /// reads worldMap, so it only works after Awake.
        /// </summary>
        public int PixelPerSector => worldMap.SectorSize * PixelPerTile;

        public int PixelPerTile => 1;

        private void Awake()
        {
            worldMap = GetComponent<WorldMapComponent>();
            progressionManager = GameManagers.GetManager<ProgressionManager>();
        }

        private void Start()
        {
            // Must come first: ApplyMask, reached through the fog draws below, sizes and places
            // each hole from this texture.
            holeMask = holeMaskMaterial.mainTexture;
            GenerateMiniMap();
            // All three render textures must exist before the draws below and before the listeners
            // can fire.
            unchartedFogRenderTexture = CreateFogRenderTexture();
            unclearedFogRenderTexture = CreateFogRenderTexture();
            miniMapOverlayRenderTexture = CreateOverlayRenderTexture();

            DrawUnchartedFog();
            DrawUnclearedFog();
            DrawMiniMapOverlay();

            // Later discoveries and clears stamp a single hole instead of redrawing the whole
            // layer.
            worldMap.onSectorDiscovered.AddListener(sector => ApplyMask(sector.Coordinates, unchartedFogRenderTexture));
            worldMap.onSectorCleared.AddListener(sector => ApplyMask(sector.Coordinates, unclearedFogRenderTexture));

            progressionManager.onCrystalActivated.AddListener(DrawMiniMapOverlay);
        }

        /// <summary>
        /// Places tile (mapX, mapZ) of sector (sectorX, sectorZ) at pixel sectorX * PixelPerSector
        /// + mapX; Texture2D rows count up from the bottom, so larger z lands higher in the image.
        /// </summary>
        private void GenerateMiniMap()
        {
            Texture2D miniMap = new Texture2D(worldMap.MapSizeX * PixelPerSector, worldMap.MapSizeZ * PixelPerSector);

            for (int sectorX = 0; sectorX < worldMap.MapSizeX; sectorX++)
            {
                for (int sectorZ = 0; sectorZ < worldMap.MapSizeZ; sectorZ++)
                {
                    TypedCoordinates<SectorCoordinates> coordinates = new TypedCoordinates<SectorCoordinates>(sectorX, sectorZ);
                    for (int mapX = 0; mapX < worldMap.SectorSize; mapX++)
                    {
                        for (int mapZ = 0; mapZ < worldMap.SectorSize; mapZ++)
                        {
                            HeightMap.Cell cell = worldMap.GetHeightMapCell(coordinates, mapX, mapZ);
                            Color color = waterColor;
                            if (!cell.IsFlooded)
                            {
                                // Gives 0 at MinHeight and 1 at MaxHeight.
                                float normalisedHeight = (cell.height - worldMap.MinHeight) / (worldMap.MaxHeight - worldMap.MinHeight);
                                float gradient;
                                // Above the midpoint the gradient is negative, so subtracting it
                                // brightens; below it darkens. With strength 0.3, height 1 gives
                                // -0.15 and adds 0.15 per channel, height 0.25 gives 0.075 and
                                // removes it.
                                if (normalisedHeight > 0.5f)
                                {
                                    gradient = (normalisedHeight - 0.5f) * -gradiantStrenght;
                                }
                                else
                                {
                                    gradient = (0.5f - normalisedHeight) * gradiantStrenght;
                                }

                                color = cell.biome.biomeColor;
                                color.r -= gradient;
                                color.g -= gradient;
                                color.b -= gradient;
                            }

                            miniMap.SetPixel(sectorX * PixelPerSector + mapX, sectorZ * PixelPerSector + mapZ, color);
                        }
                    }
                }
            }
            miniMap.Apply();
            this.miniMap = miniMap;
        }

        private void DrawMiniMapOverlay()
        {
            DrawLightBeams();
        }

        /// <summary>
        /// With no active save it returns before touching the texture, so the overlay keeps its
        /// last contents. Otherwise it clears the overlay and, if a statue is found, draws one beam
        /// from each activated crystal's tile to the statue's tile.
        /// </summary>
        private void DrawLightBeams()
        {
            if (SaveDataSingleton<RunSaveData>.ActiveSave == null)
            {
                return;
            }

            // Restored at the end so later rendering still targets what it expects.
            RenderTexture previousActive = RenderTexture.active;
            RenderTexture.active = miniMapOverlayRenderTexture;

            GL.Clear(true, true, Color.clear);

            Vector3? statueWorldPosition = null;
            // Takes the first ending-statue landmark whose prefab has an EndingStatue component;
            // its beam target position is computed in map space, then moved to world space by the
            // map's transform.
            foreach (var cell in worldMap.HeightMap.Landmarks(GlobalSettings.Settings.endingStatue))
            {
                POI prefab = cell.landmark.prefab;
                EVROLIN.GPE.EndingStatue endingStatue = prefab.GetComponentInChildren<EVROLIN.GPE.EndingStatue>();
                if (endingStatue != null)
                {
                    statueWorldPosition = worldMap.transform.TransformPoint(prefab.ComputePoiGaoPosition(cell, endingStatue.LightBeamTargetGao));
                    break;
                }
            }

            // If no statue is found, the overlay stays fully clear.
            if (statueWorldPosition != null)
            {
                GL.PushMatrix();
                // Pixel space with its origin at the bottom left, matching the terrain image's row
                // order so tile coordinates map straight across.
                GL.LoadPixelMatrix(0, miniMapOverlayRenderTexture.width, 0, miniMapOverlayRenderTexture.height);
                lightBeamMaterial.SetPass(0);

                GL.Begin(GL.QUADS);

                GL.Color(lightBeamColor);

                foreach (TypedCoordinates<TileCoordinates> activeCrystal in progressionManager.EnumerateActivatedCrystalsCoordinates())
                {
                    TypedCoordinates<TileCoordinates> statueLocation = worldMap.ConvertToTileCoordinates(statueWorldPosition.Value);
                    // Tile coordinates scaled into overlay pixels; with multiplier 4, tile (10,
                    // 20) lands at (40, 80).
                    Vector2 start = new Vector2(activeCrystal.x, activeCrystal.z) * overlayResolutionMultiplier;
                    Vector2 end = new Vector2(statueLocation.x, statueLocation.z) * overlayResolutionMultiplier;

                    DrawWideLine(start, end, lightBeamWidth * overlayResolutionMultiplier);
                }

                GL.End();
                GL.PopMatrix();
            }

            RenderTexture.active = previousActive;
        }

        /// <summary>
        /// Emits one quad into the open GL.QUADS batch, so it only works between GL.Begin and
        /// GL.End. Example: start (0,0), end (10,0), width 4 gives normal (0,2) and corners (0,-2),
        /// (0,2), (10,2), (10,-2). If start equals end the direction is zero and the quad
        /// collapses.
        /// </summary>
        private void DrawWideLine(Vector2 start, Vector2 end, float width)
        {
            // Calculate the direction vector of the line
            Vector2 direction = (end - start).normalized;

            // Calculate the perpendicular vector to the direction vector
            Vector2 normal = new Vector2(-direction.y, direction.x) * (width / 2.0f);

            // Draw the four vertices of the quad
            GL.TexCoord2(0, 0);
            GL.Vertex(start - normal);
            GL.TexCoord2(0, 1);
            GL.Vertex(start + normal);
            GL.TexCoord2(1, 1);
            GL.Vertex(end + normal);
            GL.TexCoord2(1, 0);
            GL.Vertex(end - normal);
        }

        /// <summary>
        /// Size is the terrain image size times the multiplier; a 10 by 10 sector map with 16-tile
        /// sectors at multiplier 4 gives 640 by 640.
        /// </summary>
        private RenderTexture CreateOverlayRenderTexture()
        {
            overlayResolutionMultiplier = Mathf.Clamp(overlayResolutionMultiplier, 1, 16);
            RenderTexture overlayRenderTexture = new RenderTexture(worldMap.MapSizeX * PixelPerSector * overlayResolutionMultiplier, worldMap.MapSizeZ * PixelPerSector* overlayResolutionMultiplier, 0, RenderTextureFormat.ARGB32);
            overlayRenderTexture.filterMode = FilterMode.Bilinear;
            // Multiplier 1 gives 2 samples; 4 or more is capped at 8.
            overlayRenderTexture.antiAliasing = Mathf.Clamp(overlayResolutionMultiplier*2, 1, 8);
            overlayRenderTexture.Create();

            return overlayRenderTexture;
        }

        /// <summary>
        /// Debug replacement for the terrain image: paints each sector one random colour and
        /// overwrites miniMap, so MiniMap then returns this grid.
        /// </summary>
        private void GenerateSectorGrid()
        {
            Texture2D sectorGrid = new Texture2D(worldMap.MapSizeX * PixelPerSector, worldMap.MapSizeZ * PixelPerSector);

            for (int sectorX = 0; sectorX < worldMap.MapSizeX; sectorX++)
            {
                for (int sectorZ = 0; sectorZ < worldMap.MapSizeZ; sectorZ++)
                {
                    Color color = new Color(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value);
                    for (int mapX = 0; mapX < worldMap.SectorSize; mapX++)
                    {
                        for (int mapZ = 0; mapZ < worldMap.SectorSize; mapZ++)
                        {
                            sectorGrid.SetPixel(sectorX * PixelPerSector + mapX, sectorZ * PixelPerSector + mapZ, color);
                        }
                    }
                }
            }
            sectorGrid.Apply();
            this.miniMap = sectorGrid;
        }

        private void DrawUnchartedFog()
        {
            // Both fog predicates return false without an active save, leaving the layer fully
            // fogged.
            DrawFog(unchartedFogRenderTexture, sector => SaveDataSingleton<RunSaveData>.ActiveSave != null && SaveDataSingleton<RunSaveData>.ActiveSave.IsSectorCharted(sector, true));
        }

        public void DrawUnclearedFog()
        {
            DrawFog(unclearedFogRenderTexture, sector => SaveDataSingleton<RunSaveData>.ActiveSave != null && SaveDataSingleton<RunSaveData>.ActiveSave.clearedSectors.Contains(sector.SectorId));
        }

        /// <summary>
        /// Resets the layer to the fog image, then stamps a hole over every sector the predicate
        /// accepts. With fogImage unset, the old contents stay and holes are added on top.
        /// </summary>
        private void DrawFog(RenderTexture renderTexture, Predicate<Sector> predicate)
        {
            if (fogImage)
            {
                Graphics.Blit(fogImage, renderTexture);
            }
            
            for (int sectorX = 0; sectorX < worldMap.MapSizeX; sectorX++)
            {
                for (int sectorZ = 0; sectorZ < worldMap.MapSizeZ; sectorZ++)
                {
                    TypedCoordinates<SectorCoordinates> coordinates = new TypedCoordinates<SectorCoordinates>(sectorX, sectorZ);
                    Sector sector = worldMap.GetSector(coordinates);
                    if (predicate(sector))
                    {
                        ApplyMask(coordinates, renderTexture);
                    }
                }
            }
        }

        private RenderTexture CreateFogRenderTexture()
        {
            RenderTexture fogRenderTexture = new RenderTexture(worldMap.MapSizeX * fogPixelPerSector, worldMap.MapSizeZ * fogPixelPerSector, 0, RenderTextureFormat.ARGB32);
            fogRenderTexture.filterMode = FilterMode.Point;
            fogRenderTexture.Create();
            return fogRenderTexture;
        }

        /// <summary>
        /// Releases the GPU memory of each render texture and unhooks the crystal listener.
        /// </summary>
        private void OnDestroy()
        {
            if (unchartedFogRenderTexture != null)
            {
                unchartedFogRenderTexture.Release();
            }

            if (unclearedFogRenderTexture != null)
            {
                unclearedFogRenderTexture.Release();
            }

            if (miniMapOverlayRenderTexture != null)
            {
                miniMapOverlayRenderTexture.Release();
            }

            if (progressionManager != null)
            {
                progressionManager.onCrystalActivated.RemoveListener(DrawMiniMapOverlay);
            }
        }

        /// <summary>
        /// Stamps the hole mask centred on a sector. With fogPixelPerSector 32, sector (2, 3)
        /// centres at (80, 112); the rect keeps the mask's own pixel size, so a mask wider than a
        /// sector reaches into its neighbours.
        /// </summary>
        private void ApplyMask(TypedCoordinates<SectorCoordinates> sectorCoordinates, RenderTexture renderTexture)
        {
            int xCenter = sectorCoordinates.x * fogPixelPerSector + fogPixelPerSector / 2;
            int yCenter = sectorCoordinates.z * fogPixelPerSector + fogPixelPerSector / 2;

            RenderTexture previousActive = RenderTexture.active;
            RenderTexture.active = renderTexture;

            // The pixel matrix below puts y = 0 at the top, so y is flipped to keep sector z
            // growing upward. On a 256-pixel-high layer with a 32-pixel mask, centre y 112 gives
            // rect y 256 - 128 = 128.
            Rect rect = new Rect(xCenter - holeMask.width / 2, renderTexture.height - (yCenter + holeMask.height / 2), holeMask.width, holeMask.height);

            float rotationAngle;
            switch (holeRotationMode)
            {
                case RotationMode.NoRotation:
                    rotationAngle = 0;
                    break;
                case RotationMode.Only90Degrees:
                    // The integer Range excludes 4, giving 0, 90, 180 or 270.
                    rotationAngle = UnityEngine.Random.Range(0, 4) * 90f;
                    break;
                case RotationMode.AnyAngle:
                    rotationAngle = UnityEngine.Random.Range(0f, 360f);
                    break;
                default:
                    rotationAngle = 0;
                    break;
            }

            // Set on the material right before each draw, so each hole can get its own angle.
            holeMaskMaterial.SetFloat("_RotationAngle", rotationAngle);

            GL.PushMatrix();
            GL.LoadPixelMatrix(0, renderTexture.width, renderTexture.height, 0);

            Graphics.DrawTexture(rect, holeMask, holeMaskMaterial);

            GL.PopMatrix();
            RenderTexture.active = previousActive;
        }

        public string GetDebugGUIName()
        {
            return "MiniMapGenerator";
        }

        /// <summary>
        /// Buttons rerun single steps; the fog buttons reset a layer and restamp every hole from
        /// the active save.
        /// </summary>
        public void DrawDebugGUI()
        {
            if (GUILayout.Button("Generate Mini Map"))
            {
                GenerateMiniMap();
            }
            if (GUILayout.Button("Generate Sector Grid"))
            {
                GenerateSectorGrid();
            }
            if (GUILayout.Button("Draw Uncleared Fog"))
            {
                DrawUnclearedFog();
            }
            if (GUILayout.Button("Draw Uncharted Fog"))
            {
                DrawUnchartedFog();
            }
            if (GUILayout.Button("Draw Overlay"))
            {
                DrawMiniMapOverlay();
            }
        }
    }
}

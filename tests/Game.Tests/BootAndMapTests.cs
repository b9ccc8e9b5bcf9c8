/*
 * Checks the boot and the start of a run, world map generation and navigation. The tests cover
 * manager registration, found through the components under Scene/Managers and reflection on
 * GameManagers.GetManager; the new-run popup's hero display and start button; a run restarted from
 * its save producing the same text snapshot of the world map; A* and flood fill on a small
 * hand-built grid; and selecting a visible tile to walk the hero while the camera follows.
 * BuildGrid and Node are shared by the two pathfinding tests. Node finds a cell by world position,
 * so it relies on the 1-unit cells and half-unit centres that BuildGrid lays out.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CardEngine;
using EVROLIN;
using EVROLIN.Navigation;
using EVROLIN.WorldMap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Grid = EVROLIN.Navigation.Grid;

namespace Game.Tests
{
    /// <summary>Jobs 1-3: the boot, a new run through its popup, the world map from a seed, moving the party on it.</summary>
    public class BootAndMapTests : GameTest
    {
        private const string StartButton = "Scene/SceneCanvas/NewRunPopup(Clone)/StartButton";

        [Fact]
        public void BootRegistersEachManagerAndGetManagerFindsIt()
        {
            Boot(1);
            // Component types that appear more than once are dropped, since a lookup by type could
            // return only one of them.
            var managers = Player.Program.Find("Scene/Managers").GetComponentsInChildren<MonoBehaviour>()
                .GroupBy(m => m.GetType()).Where(g => g.Count() == 1).Select(g => g.Single()).ToList();
            // More than 20 distinct manager types are expected.
            Assert.True(managers.Count > 20);
            // GetManager is generic, so it is closed over each runtime type with MakeGenericMethod
            // and invoked as a static method with no arguments. The result must be the very same
            // instance.
            var getManager = typeof(GameManagers).GetMethod(nameof(GameManagers.GetManager));
            foreach (var manager in managers)
                Assert.Same(manager, getManager.MakeGenericMethod(manager.GetType()).Invoke(null, null));
            // A lookup by the interface type resolves to the PrefabPools implementation.
            Assert.IsType<PrefabPools>(GameManagers.GetManager<IPrefabPools>());
            // The world map cannot be reached through TryGetManager, only through the
            // WorldMapComponent property.
            Assert.Null(GameManagers.TryGetManager<WorldMapComponent>());
            Assert.NotNull(GameManagers.WorldMapComponent);
        }

        [Fact]
        public void NewRunPopupShowsTheMainHeroWithWeaponsAndDeckAndItsStartButtonStartsTheRun()
        {
            Boot(10);
            var hero = GameManagers.GetManager<CharactersManager>().GetMainHero();
            Assert.Equal(hero.GetCharacterName().GetLocalizedString(),
                Text("Scene/SceneCanvas/NewRunPopup(Clone)/HeroDisplay/CharacterInformation/Name"));
            Assert.NotNull(hero.RightHandWeapon);
            Assert.NotNull(hero.LeftHandWeapon);
            // The Warrior's signature cards: 4 + 3 + 1 + 1 + 1 + 1.
            Assert.Equal(11, GameManagers.GetManager<DecksManager>().CountCardInstance(hero.DeckID));

            Assert.True(InputStandIn.Click(Player.Program.Find(StartButton)));
            PlayerLoopRunner.RunFrames(2);
            Assert.Null(Player.Program.Find("Scene/SceneCanvas/NewRunPopup(Clone)"));
            // Two frames after the click, the popup is gone and the hero stands on a valid map
            // cell.
            Assert.True(hero.NavigationAnchor.CurrentCell.IsValid());
        }

        [Fact]
        public void TheSameSeedGivesTheSameSectorsBiomesAndLandmarks()
        {
            Boot(10);
            InputStandIn.Click(Player.Program.Find(StartButton));  // the run and its seed are saved
            var worldMap = GameManagers.WorldMapComponent;
            var seed = worldMap.Seed;
            var first = Snapshot(worldMap);
            // The snapshot must contain a landmark, so the equality check also covers landmarks.
            Assert.Contains("landmark", first);
            var miniMap = worldMap.GetComponent<MiniMapGenerator>();
            // Example: a map 10 sectors wide at 8 pixels per sector gives a minimap 80 pixels
            // wide.
            Assert.Equal(worldMap.MapSizeX * miniMap.PixelPerSector, miniMap.MiniMap.width);

            Restart(10);  // the saved run: its seed again
            Assert.Equal(seed.GlobalSeed, GameManagers.WorldMapComponent.Seed.GlobalSeed);
            // Loading the saved run must give back the same global seed and a
            // character-for-character identical snapshot.
            Assert.Equal(first, Snapshot(GameManagers.WorldMapComponent));
        }

        /// <summary>
        /// Writes each sector's id, coordinates and flooded flag, then each height map cell's
        /// coordinates, height to two decimals, biome name (empty when there is none) and any
        /// landmark's prefab and rotation. Two maps count as equal when their texts match.
        /// </summary>
        private static string Snapshot(WorldMapComponent worldMap)
        {
            var text = new StringBuilder();
            foreach (var sector in worldMap.EnumerateSectors())
                text.AppendLine($"sector {sector.SectorId} {sector.Coordinates.x},{sector.Coordinates.z} flooded={sector.Flooded}");
            foreach (var cell in worldMap.HeightMap)
            {
                text.Append($"{cell.xCoordinate},{cell.zCoordinate} {cell.height:F2} {cell.biome?.name}");
                if (cell.landmark != null)
                    text.Append($" landmark {cell.landmark.prefab.name} {cell.landmark.rotation}");
                text.AppendLine();
            }
            return text.ToString();
        }

        /// <summary>A 5x5 grid of flat cells, built as the world map's sectors build theirs.</summary>
        private static WorldMapNavigationGridComponent BuildGrid(out Grid.Sector sector)
        {
            const int size = 5;
            var grid = new GameObject("Grid").AddComponent<WorldMapNavigationGridComponent>();
            grid.CreateNavigationGrid(1f, size, size, size);
            sector = new Grid.Sector(size, 0);
            // Node ids are z + x * size, so cell (2,4) gets id 14. Coordinates outside the grid
            // map to GridNodeID.invalid, which leaves edge cells without a neighbour on that side.
            GridNodeID Id(int x, int z) => x < 0 || z < 0 || x >= size || z >= size ? GridNodeID.invalid : new GridNodeID((ushort)(z + x * size), 0, false);
            for (int x = 0; x < size; x++)
                for (int z = 0; z < size; z++)
                {
                    // Cell centres sit at x + 0.5 and z + 0.5, the positions that Node looks up.
                    var cell = (GridCell)sector.AddCell(x, z, new Vector3(x + 0.5f, 0f, z + 0.5f));
                    // The four neighbour slots hold +x, +z, -x and -z in that order.
                    cell.neighboors[0] = Id(x + 1, z);
                    cell.neighboors[1] = Id(x, z + 1);
                    cell.neighboors[2] = Id(x - 1, z);
                    cell.neighboors[3] = Id(x, z - 1);
                }
            // The sector is loaded only after every cell and its neighbours are set.
            grid.LoadSector(sector);
            return grid;
        }

        private static NavigationNode Node(NavigationGridComponentBase grid, int x, int z) => grid.FindNodeFromPosition(new Vector3(x + 0.5f, 0f, z + 0.5f), null);

        [Fact]
        public void AStarGoesAroundBlockedCellsReachesABlockedDestinationAndFindsNoPathThroughAWall()
        {
            var grid = BuildGrid(out var sector);
            // Vegetation on x = 2 for z from 0 to 3 leaves (2,4) as the only gap in the wall.
            for (int z = 0; z < 4; z++)
                sector.GetCell(2, z).AddBaseFlag(CellFlags.Vegetation);

            var path = grid.FindPath(Node(grid, 0, 0), Node(grid, 4, 0), CellFlags.None);
            // The count includes the start cell: (0,0), five cells along x = 1, (2,4), five cells
            // along x = 3, then (4,0), which makes 13.
            Assert.Equal(13, path.Count);  // up the x=1 column, through the gap at (2,4), down the x=3 column
            Assert.Contains(path, n => n.GridNodeID == Node(grid, 2, 4).GridNodeID);
            Assert.Equal(Node(grid, 4, 0).GridNodeID, path[^1].GridNodeID);

            // A cell that may not be crossed may still be the destination.
            Assert.Equal(3, grid.FindPath(Node(grid, 0, 0), Node(grid, 2, 0), CellFlags.None).Count);

            sector.GetCell(2, 4).AddBaseFlag(CellFlags.Vegetation);
            // With the gap closed there is no path, and FindPath returns null.
            Assert.Null(grid.FindPath(Node(grid, 0, 0), Node(grid, 4, 0), CellFlags.None));
            // Allowing the Vegetation flag lets the path cross the wall straight along z = 0,
            // which takes 5 cells.
            Assert.Equal(5, grid.FindPath(Node(grid, 0, 0), Node(grid, 4, 0), CellFlags.Vegetation).Count);
        }

        [Fact]
        public void FloodFillReachesTheCellsWithinRangeAndNotThroughBlockedOnes()
        {
            var grid = BuildGrid(out var sector);
            // From corner (0,0), range 2 reaches the cells with x + z at most 2: 1 + 2 + 3 = 6.
            Assert.Equal(6, grid.FloodFill(Node(grid, 0, 0), CellFlags.None, 2).Count);

            sector.GetCell(1, 0).AddBaseFlag(CellFlags.Vegetation);
            var reached = grid.FloodFill(Node(grid, 0, 0), CellFlags.None, 2).Select(n => n.GridNodeID).ToList();
            // With (1,0) blocked, the fill keeps (0,0), (0,1), (0,2) and (1,1). Reaching (2,0)
            // would now take 4 steps, and unlike a FindPath destination, the blocked cell itself
            // is not reached.
            Assert.Equal(4, reached.Count);
            Assert.DoesNotContain(Node(grid, 1, 0).GridNodeID, reached);
            Assert.DoesNotContain(Node(grid, 2, 0).GridNodeID, reached);
        }

        [Fact]
        public void SelectingATileWalksTheMainHeroThereAndTheCameraFollows()
        {
            Boot(10);
            InputStandIn.Click(Player.Program.Find(StartButton));
            PlayerLoopRunner.RunFrames(5);
            var hero = GameManagers.GetManager<CharactersManager>().GetMainHero();
            var grid = GameManagers.WorldMap.GetComponent<NavigationGridComponentBase>();
            var camera = Camera.main;
            var cameraStart = camera.transform.position;
            var heroStart = hero.transform.position;

            // A cell a few steps away that the pointer sees (no taller tile in front of it).
            NavigationNode target = default;
            Vector3 screen = default;
            // Cells within 3 steps are tried in reverse order of the fill list, and the first one
            // the camera ray actually lands on becomes the target.
            foreach (var cell in grid.FloodFill(hero.NavigationAnchor.CurrentCell, CellFlags.None, 3).AsEnumerable().Reverse())
            {
                screen = camera.WorldToScreenPoint(cell.GetPosition());
                if (Physics.Raycast(camera.ScreenPointToRay(screen), out var hit, 500f, 1 << 11)
                    && grid.FindNodeFromPosition(hit.point + Vector3.down * 0.01f, null).GridNodeID == cell.GridNodeID)
                {
                    target = cell;
                    break;
                }
            }
            // A default node is invalid, so this assert fails when no cell passed the check.
            Assert.True(target.IsValid());

            InputStandIn.Select(new Vector2(screen.x, screen.y));
            PlayerLoopRunner.RunFrame();
            var locomotion = hero.GetComponent<LocomotionComponent>();
            // The hero must already be moving one frame after the selection.
            Assert.True(locomotion.IsMoving());
            // The walk gets at most 600 frames.
            for (int i = 0; i < 600 && locomotion.IsMoving(); i++)
                PlayerLoopRunner.RunFrame();

            Assert.Equal(target.GridNodeID, hero.NavigationAnchor.CurrentCell.GridNodeID);
            PlayerLoopRunner.RunFrames(60);  // the camera eases in behind the hero
            var heroMove = hero.transform.position - heroStart;
            var cameraMove = camera.transform.position - cameraStart;
            Assert.True(heroMove.magnitude > 2f);
            // Only horizontal movement is compared; the camera's and the hero's displacement must
            // agree within 1 unit.
            Assert.True((new Vector3(heroMove.x, 0, heroMove.z) - new Vector3(cameraMove.x, 0, cameraMove.z)).magnitude < 1f, $"hero moved {heroMove}, camera {cameraMove}");
        }
    }
}

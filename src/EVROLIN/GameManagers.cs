// Callers in other namespaces (GameUI, CardEngine, ...) name GameManagers without importing EVROLIN.
global using GameManagers = EVROLIN.GameManagers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EVROLIN
{
    /// <summary>
    /// The program's start and the service locator of the managers: what the game scene held.
    /// Awake builds the scene from the boot prefabs under Resources/Boot (the world map, the scene canvas and the
    /// managers with their serialized settings) under an inactive root, registers the managers, then activates
    /// the root so that every Awake/OnEnable runs with the managers already registered, as in a loaded scene.
    /// </summary>
    public class GameManagers : MonoBehaviour
    {
        /// <summary>
        /// The last instance to awake replaces any earlier one.
        /// </summary>
        private static GameManagers instance;

        private readonly List<Component> managers = new List<Component>();
        private GameObject worldMap;
        private GameObject sceneCanvas;

        public static GameObject WorldMap => instance != null ? instance.worldMap : null;
        public static EVROLIN.WorldMap.WorldMapComponent WorldMapComponent => WorldMap != null ? WorldMap.GetComponent<EVROLIN.WorldMap.WorldMapComponent>() : null;
        public static GameObject SceneCanvas => instance != null ? instance.sceneCanvas : null;

        private void Awake()
        {
            // Set before loading. The boot prefabs' components first run when the scene root
            // activates, and by then the static accessors resolve.
            instance = this;
            var scene = new GameObject("Scene");
            scene.SetActive(false);
            worldMap = Load("Boot/WorldMap", scene.transform);
            sceneCanvas = Load("Boot/SceneCanvas", scene.transform);
            var managersRoot = Load("Boot/Managers", scene.transform);
            if (managersRoot != null)
            {
                // Only direct children of the managers root are scanned, and every MonoBehaviour
                // on them becomes a candidate.
                foreach (Transform child in managersRoot.transform)
                    managers.AddRange(child.GetComponents<MonoBehaviour>());
            }
            scene.SetActive(true);
        }

        private void OnDestroy()
        {
            // A newer instance stays registered when an older one is destroyed.
            if (instance == this)
                instance = null;
        }

        private static GameObject Load(string path, Transform parent)
        {
            var prefab = Resources.Load<GameObject>(path);
            if (prefab == null)
            {
                Debug.LogError($"GameManagers: missing boot prefab {path}");
                return null;
            }
            var gao = Instantiate(prefab, parent);
            gao.name = prefab.name;
            return gao;
        }

        public static T GetManager<T>() where T : class
        {
            var manager = TryGetManager<T>();
            if (manager == null)
                Debug.LogError($"GameManagers: no manager of type {typeof(T).Name}");
            return manager;
        }

        public static T TryGetManager<T>() where T : class
        {
            if (instance == null)
                return null;
            Component best = null;
            foreach (var manager in instance.managers)
            {
                // The most derived match wins, and equal depths keep the earliest registered. With
                // A and B : A both registered, asking for A returns the B. The null test skips
                // destroyed components.
                if (manager is T && manager != null && (best == null || Depth(manager.GetType()) > Depth(best.GetType())))
                    best = manager;
            }
            return best as T;
        }

        private static int Depth(Type type)
        {
            int depth = 0;
            // Counts the type and each ancestor up to object; a direct MonoBehaviour subclass
            // gives 6.
            for (; type != null; type = type.BaseType)
                depth++;
            return depth;
        }
    }
}

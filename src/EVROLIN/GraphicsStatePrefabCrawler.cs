using System.Collections;
using System.Collections.Generic;
using EVROLIN.Save;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EVROLIN
{
    /// <summary>
    /// Iterates through the prefabs registered in <see cref="SaveManager"/> (via <see cref="SaveManager.GraphicsStatePrefabs"/>)
    /// on every quality level declared in <see cref="QualitySettings"/>, instantiating each one for at least <see cref="displayDuration"/> seconds
    /// before the next one replaces it and the following quality level is applied. Forces all assets loaded by these prefabs to load,
    /// then loads <c>Home Screen</c> and flushes any queued graphics state captures (via <see cref="GraphicsStateCaptureUploader.FlushForUploadOnHome"/>).
    /// Progress and current status are drawn with Unity's IMGUI so this script doesn't require any UGUI references in the scene.
    /// </summary>
    public class GraphicsStatePrefabCrawler : MonoBehaviour
    {
        [Tooltip("Seconds each prefab stays alive before being destroyed.")]
        [SerializeField] private float displayDuration = 0.1f;

        [Tooltip("Strip every non-rendering component from an isolated copy of each prefab (never simulated) before instantiating it, so gameplay " +
            "scripts (AI, managers, save system, ...) never run and can't throw errors outside of a real game context.")]
        [SerializeField] private bool stripNonVisualComponents = true;

        /// <summary>
        /// Component types that are kept when <see cref="stripNonVisualComponents"/> is on. Subclasses of anything listed here are kept too.
        /// </summary>
        private static readonly System.Type[] visualComponentWhitelist = new[]
        {
            typeof(Renderer),
            typeof(MeshFilter),
            typeof(ParticleSystem),
            typeof(ParticleSystemForceField),
            typeof(Animator),
            typeof(Animation),
            typeof(Light),
            typeof(ReflectionProbe),
            typeof(LODGroup),
            typeof(Canvas),
            typeof(CanvasRenderer),
            typeof(CanvasGroup),
            typeof(RectTransform),
            typeof(UnityEngine.UI.Graphic),
            typeof(TMPro.TMP_Text),
            typeof(IKeepInGraphicsStateCrawl),
        };

        private float progress;
        private string currentStatus = "";

        /// <summary>
        /// Runs once. It strips copies of the prefabs, crawls every prefab at every quality level,
        /// restores the original level, flushes captures and loads the home screen.
        /// </summary>
        private IEnumerator Start()
        {
            // Point the camera at this GameObject so the spawned prefabs are actually rendered
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam != null)
            {
                // Places the camera 10 units in front of this object and 3 up, looking back at it.
                cam.transform.position = transform.position + transform.forward * 10.0f + Vector3.up * 3.0f;
                cam.transform.LookAt(transform);
            }

            List<GameObject> prefabs = new List<GameObject>();
            prefabs.AddRange(SaveManager.Instance.GraphicsStatePrefabs());

            int qualityCount = QualitySettings.names.Length;
            int originalQuality = QualitySettings.GetQualityLevel();
            // Null entries count toward the total, so they still advance currentStep below and the
            // bar reaches 100%.
            int totalSteps = prefabs.Count * qualityCount;
            int currentStep = 0;

            // pre-process every prefab once: instantiate an isolated copy of it in a disabled staging parent (never simulated, so no
            // script ever runs on it) and strip the non-rendering components down. The original asset stays untouched, and the loop
            // below instantiates these templates instead of the raw prefabs
            Dictionary<GameObject, GameObject> instantiationTemplates = new Dictionary<GameObject, GameObject>();
            // hierarchy path -> FX asset label per prefab, used by GetFxAssetKey
            Dictionary<GameObject, Dictionary<string, string>> nestedFxPathsByPrefab = new Dictionary<GameObject, Dictionary<string, string>>();
            if (stripNonVisualComponents)
            {
                GameObject stagingRoot = new GameObject("Graphics State Prefab Staging");
                // The staging parent is inactive, so clones made under it never run Awake or
                // OnEnable.
                stagingRoot.SetActive(false);
                foreach (GameObject prefab in prefabs)
                {
                    if (prefab == null) continue;

                    // declared outside the try block so a failure part-way through stripping can still destroy the half-stripped clone
                    GameObject template = null;
                    try
                    {
                        template = Instantiate(prefab, stagingRoot.transform);
                        StripNonVisualComponents(template);
                        // Deactivated before moving under this active transform; otherwise the
                        // reparenting would activate the clone and run its scripts.
                        template.SetActive(false);
                        template.transform.SetParent(this.transform, false);
                        // keep the template out of the hierarchy
                        template.hideFlags = HideFlags.HideAndDontSave;
                        // Prefabs missing from this map, because stripping is off or failed, are
                        // instantiated from the raw asset below.
                        instantiationTemplates[prefab] = template;
                    }
                    catch (System.Exception error)
                    {
                        Debug.LogWarning($"[PrefabCrawler] Failed to pre-process '{prefab.name}', it will be instantiated as-is: {error}");
                        if (template != null)
                        {
                            Destroy(template);
                        }
                    }
                }
                // Templates were already moved under this object, so destroying the staging root
                // doesn't take them with it.
                Destroy(stagingRoot);
            }

            Debug.Log($"[PrefabCrawler] Starting — {prefabs.Count} prefabs × {qualityCount} quality levels");

            for (int q = 0; q < qualityCount; q++)
            {
                QualitySettings.SetQualityLevel(q, true);
                string qualityName = QualitySettings.names[q];
                Debug.Log($"[PrefabCrawler] Quality level: {qualityName} ({q}/{qualityCount})");

                // FX asset keys already exercised for this quality level
                HashSet<string> exercisedFxAssets = new HashSet<string>();

                for (int i = 0; i < prefabs.Count; i++)
                {
                    GameObject prefab = prefabs[i];
                    if (prefab == null) { currentStep++; continue; }

                    currentStatus = $"[{qualityName}] {prefab.name} ({currentStep + 1}/{totalSteps})";
                    // For example, step 5 of 20 gives 0.25.
                    progress = (float) currentStep / totalSteps;

                    GameObject instance;
                    try
                    {
                        GameObject instantiationSource = instantiationTemplates.TryGetValue(prefab, out GameObject template) ? template : prefab;
                        // A clone of an inactive template is itself inactive. It is only activated
                        // after it has been positioned and parented.
                        instance = Instantiate(instantiationSource, transform.position, Quaternion.identity, transform);
                        instance.SetActive(true);
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogWarning($"[PrefabCrawler] Failed to instantiate {prefab.name}: {e}");
                        currentStep++;
                        continue;
                    }

                    // Only particle systems that are active after activation are simulated and
                    // timed.
                    ParticleSystem[] particles = instance.GetComponentsInChildren<ParticleSystem>(false);
                    float maxDuration = 0f;
                    if (particles.Length > 0)
                    {
                        // only effects not yet exercised at this quality level extend the wait
                        nestedFxPathsByPrefab.TryGetValue(prefab, out Dictionary<string, string> nestedFxPaths);
                        List<string> fxAssetIds = new List<string>();
                        foreach (ParticleSystem ps in particles)
                        {
                            string fxId = GetFxAssetKey(ps, instance.transform, nestedFxPaths);
                            if (exercisedFxAssets.Contains(fxId))
                            {
                                continue; // already exercised at this quality level
                            }

                            ParticleSystem.MainModule main = ps.main;
                            // The longest delay plus duration sets the wait. A 0.5 s delay and 2 s
                            // duration gives 2.5 s.
                            float psTotal = main.startDelay.constantMax + main.duration;
                            if (psTotal > maxDuration) maxDuration = psTotal;

                            if (!fxAssetIds.Contains(fxId)) fxAssetIds.Add(fxId);
                        }

                        // Keys are added only after the loop, so repeats of the same effect inside
                        // this prefab all count toward its duration.
                        foreach (string fxId in fxAssetIds)
                        {
                            exercisedFxAssets.Add(fxId);
                        }
                    }

                    // keep the instance alive and advance its particle systems manually, one step per frame
                    float totalWait = Mathf.Max(maxDuration, displayDuration);
                    if (totalWait <= 0f)
                    {
                        yield return null;
                    }
                    else
                    {
                        // Each frame advances the particles by a fixed 0.1 s, whatever the real
                        // frame time. A 2.5 s wait takes 25 frames. The first step restarts the
                        // systems.
                        float step = 0.1f;
                        for (float t = 0f; t < totalWait; t += step)
                        {
                            foreach (ParticleSystem ps in particles)
                            {
                                ps.Simulate(step, true, t == 0f);
                            }
                            yield return null;
                        }
                    }

                    // The instance may already be gone, so this is checked before destroying it.
                    if (instance != null) Destroy(instance);

                    currentStep++;
                }
            }

            currentStatus = "Done!";
            progress = 1f;

            // Restores the quality level that was active before the crawl.
            QualitySettings.SetQualityLevel(originalQuality, true);
            Debug.Log($"[PrefabCrawler] Done. Restored quality level to {QualitySettings.names[originalQuality]}.");

            foreach (GameObject template in instantiationTemplates.Values)
            {
                Destroy(template);
            }

            // wait for the current frame to finish, then one more frame so the destroys above settle before flushing
            yield return new WaitForEndOfFrame();
            yield return null;

            GraphicsStateCaptureUploader uploader = GraphicsStateCaptureUploader.Instance;
            if (uploader != null)
            {
                uploader.FlushForUploadOnHome();
            }
            else
            {
                GraphicsStateCaptureUploader.ReportStatus("Shader capture is unavailable");
            }

            // The scene is loaded by name, so it must be in the build's scene list under exactly
            // this name.
            SceneManager.LoadScene("Home Screen");
        }

        /// <summary>
        /// Destroys every component on <paramref name="root"/>'s hierarchy that <see cref="visualComponentWhitelist"/> doesn't keep
        /// (transforms are always kept, the hierarchy itself has to survive), honoring Unity's own <see cref="RequireComponent"/>:
        /// a component required by a kept component is kept, and a component is destroyed only after the components that require it.
        /// </summary>
        private static void StripNonVisualComponents(GameObject root)
        {
            // Inactive children are included, since templates are stripped while inactive.
            Component[] components = root.GetComponentsInChildren<Component>(true);
            List<Component> toDestroy = new List<Component>();
            List<Component> kept = new List<Component>();

            foreach (Component c in components)
            {
                if (c == null || c is Transform) continue; // missing scripts are null, transforms always stay

                if (IsWhitelisted(c.GetType())) kept.Add(c);
                else toDestroy.Add(c);
            }

            // don't destroy something a kept component still needs (a kept component RequireComponent'ing a non-whitelisted one)
            toDestroy.RemoveAll(candidate =>
            {
                foreach (Component keptComponent in kept)
                {
                    if (RequiresComponent(keptComponent.GetType(), candidate)) return true;
                }
                return false;
            });

            // among what's left to destroy, anything that RequireComponent's another leftover component goes first
            foreach (Component c in OrderDependentsFirst(toDestroy))
            {
                // DestroyImmediate strips the template before the loop uses it, and the
                // dependents-first order lets each removal succeed.
                DestroyImmediate(c);
            }
        }

        /// <summary>Orders the components so each one comes after every component that requires it.</summary>
        private static List<Component> OrderDependentsFirst(List<Component> components)
        {
            List<Component> sorted = new List<Component>(components.Count);
            HashSet<Component> visited = new HashSet<Component>();

            void Visit(Component component)
            {
                if (!visited.Add(component)) return; // already placed (or being placed, so a circular RequireComponent just stops here)

                foreach (Component other in components)
                {
                    if (other == component) continue;
                    if (RequiresComponent(other.GetType(), component)) Visit(other);
                }

                sorted.Add(component);
            }

            foreach (Component c in components) Visit(c);
            return sorted;
        }

        /// <summary>True if a <see cref="RequireComponent"/> attribute on <paramref name="dependentType"/> would be violated by removing <paramref name="required"/>.</summary>
        private static bool RequiresComponent(System.Type dependentType, Component required)
        {
            // RequireComponent can name up to three types. Inherited attributes count, and an
            // instance of a subclass satisfies a required type.
            foreach (RequireComponent attribute in dependentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (attribute.m_Type0 != null && attribute.m_Type0.IsInstanceOfType(required)) return true;
                if (attribute.m_Type1 != null && attribute.m_Type1.IsInstanceOfType(required)) return true;
                if (attribute.m_Type2 != null && attribute.m_Type2.IsInstanceOfType(required)) return true;
            }
            return false;
        }

        /// <summary>
        /// IsAssignableFrom also matches subclasses and types implementing a whitelisted interface
        /// such as IKeepInGraphicsStateCrawl.
        /// </summary>
        private static bool IsWhitelisted(System.Type type)
        {
            foreach (System.Type allowed in visualComponentWhitelist)
            {
                if (allowed.IsAssignableFrom(type)) return true;
            }
            return false;
        }

        /// <summary>
        /// Key for the per-quality-level set of already exercised FX: the label registered for the particle system's hierarchy path
        /// if there is one, otherwise a fingerprint of its renderer mode and materials, otherwise its GameObject name.
        /// </summary>
        private static string GetFxAssetKey(ParticleSystem ps, Transform instanceRoot, Dictionary<string, string> nestedFxPaths)
        {
            // The path is relative to the instance root and leaves the root out, for example
            // "Body/FX/Sparks". It is empty for a system on the root itself.
            string path = GetHierarchyPath(instanceRoot, ps.transform);
            if (nestedFxPaths != null && nestedFxPaths.TryGetValue(path, out string assetLabel))
            {
                return assetLabel;
            }

            // fingerprint built from render mode + material ids
            if (ps.TryGetComponent<ParticleSystemRenderer>(out ParticleSystemRenderer psr))
            {
                List<int> materialIds = new List<int>();
                foreach (Material m in psr.sharedMaterials)
                {
                    // Empty material slots are skipped. With no materials at all, the name
                    // fallback below is used.
                    if (m != null) materialIds.Add(m.GetEntityId().GetHashCode());
                }
                if (materialIds.Count > 0)
                {
                    materialIds.Sort(); // material order doesn't matter
                    // This produces keys like "mat:Billboard:12,34". Effects with the same mode
                    // and materials share one key.
                    return $"mat:{psr.renderMode}:{string.Join(",", materialIds)}";
                }
            }

            // last-resort fallback: the particle system's own GameObject name
            return ps.gameObject.name;
        }

        private static string GetHierarchyPath(Transform root, Transform target)
        {
            List<string> segments = new List<string>();
            // The walk stops at root, or at the top of the scene if target isn't under root.
            for (Transform current = target; current != null && current != root; current = current.parent)
            {
                segments.Add(current.name);
            }
            segments.Reverse();
            return string.Join("/", segments);
        }

        private void OnGUI()
        {
            // scale everything up so the text is readable regardless of resolution
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(3f, 3f, 1f));

            float screenW = (Screen.width / 3f);
            float boxW = screenW * 0.8f;
            float boxH = 70f;
            // At 1920 px wide, screenW is 640 and the box is 512 wide, starting at x 64.
            Rect box = new Rect((screenW - boxW) * 0.5f, 10f, boxW, boxH);
            GUI.Box(box, "");

            GUI.Label(new Rect(box.x + 10, box.y + 8, box.width - 20, 24), currentStatus);

            Rect barBg = new Rect(box.x + 10, box.y + 36, box.width - 20, 26);
            GUI.Box(barBg, "");
            // The fill sits 2 px inside the background and grows with progress from 0 to 1.
            Rect barFill = new Rect(barBg.x + 2, barBg.y + 2, (barBg.width - 4) * progress, barBg.height - 4);
            Texture2D fillTex = new Texture2D(1, 1);
            fillTex.SetPixel(0, 0, new Color(0.2f, 0.7f, 0.3f));
            fillTex.Apply();
            GUI.DrawTexture(barFill, fillTex);

            // draw percentage label on top of the bar
            Rect barRect = new Rect(barBg.x, barBg.y, barBg.width, barBg.height);
            GUIStyle centeredStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
            GUI.Label(barRect, $"{Mathf.RoundToInt(progress * 100)}%", centeredStyle);
        }
    }
}

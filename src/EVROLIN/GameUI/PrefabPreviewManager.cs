/*
 * RequestPreview instantiates a prefab as a child of this manager, allocates a square render
 * texture and stores both under a new positive id wrapped in a PreviewId. Callers use the id to
 * fetch the texture or the instance, and must call ReleasePreview to destroy the instance and
 * release the texture. A PrefabPreviewConfig on the instance root can disable components, name the
 * object to rotate and react to start and end events. Update spins each preview marked to rotate
 * about its local Y axis.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EVROLIN.GameUI
{
    // Instantiates prefabs under the manager to show them in the UI through a render texture.
    public class PrefabPreviewManager : MonoBehaviour
    {
        public struct PreviewId
        {
            /// <summary>
            /// 0 means unset: ids start at 1, so a default PreviewId never matches a preview.
            /// </summary>
            internal int id;

            public bool IsSet() => id != 0;
        }

        private class Preview
        {
            public GameObject gao;
            /// <summary>
            /// The transform that Update rotates: the instance itself unless the config names
            /// another root.
            /// </summary>
            public GameObject root;
            public RenderTexture texture;
            public bool rotate;
            public float rotationSpeed;
        }

        /// <summary>
        /// Used when a request passes 0 or a negative resolution.
        /// </summary>
        [SerializeField] private int defaultResolution = 256;

        private readonly Dictionary<int, Preview> previews = new Dictionary<int, Preview>();
        /// <summary>
        /// Only ever incremented, so released ids are not handed out again.
        /// </summary>
        private int lastId;

        public PreviewId RequestPreview(GameObject prefab, bool rotate = false, float rotationSpeed = 0f, int resolution = 0)
        {
            // Example: RequestPreview(prefab) with resolution 0 gets a 256×256 texture with a
            // 16-bit depth buffer.
            if (resolution <= 0)
            {
                resolution = defaultResolution;
            }

            var gao = Instantiate(prefab, transform);
            var preview = new Preview
            {
                gao = gao,
                root = gao,
                texture = new RenderTexture(resolution, resolution, 16),
                rotate = rotate,
                rotationSpeed = rotationSpeed,
            };
            if (gao.TryGetComponent(out PrefabPreviewConfig config))
            {
                config.DisableComponentsForPreview();
                var root = config.FindPreviewRoot();
                preview.root = root != null ? root : gao;
                config.onPreviewStart.Invoke();
            }

            // Pre-increment: the first preview gets id 1.
            previews.Add(++lastId, preview);
            return new PreviewId { id = lastId };
        }

        public Texture GetPreviewTexture(PreviewId previewId)
        {
            // Unknown or released ids give null.
            return previews.TryGetValue(previewId.id, out var preview) ? preview.texture : null;
        }

        public GameObject GetPreviewGao(PreviewId previewId)
        {
            return previews.TryGetValue(previewId.id, out var preview) ? preview.gao : null;
        }

        public void ReleasePreview(PreviewId previewId)
        {
            // Releasing an unknown or already released id does nothing.
            if (!previews.Remove(previewId.id, out var preview))
            {
                return;
            }
            // The texture is released even when the instance is already gone.
            if (preview.gao != null)
            {
                if (preview.gao.TryGetComponent(out PrefabPreviewConfig config))
                {
                    config.onPreviewEnd.Invoke();
                    config.RestoreComponentsForPreview();
                }
                Destroy(preview.gao);
            }
            preview.texture.Release();
        }

        private void Update()
        {
            foreach (var preview in previews.Values)
            {
                if (preview.rotate && preview.root != null)
                {
                    // Scaled by frame time: with rotationSpeed 90, the root turns 90 degrees per
                    // second about its local Y axis.
                    preview.root.transform.localRotation *= Quaternion.Euler(0f, preview.rotationSpeed * Time.deltaTime, 0f);
                }
            }
        }
    }
}

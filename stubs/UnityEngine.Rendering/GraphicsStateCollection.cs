// Stand-in for UnityEngine.Experimental.Rendering.GraphicsStateCollection (PSO warm-up and tracing). With no GPU
// nothing is drawn, so a trace records no state; a collection file holds its two counts as JSON.
using System.IO;
using Newtonsoft.Json.Linq;
using Unity.Jobs;

namespace UnityEngine.Experimental.Rendering
{
    public class GraphicsStateCollection : Object
    {
        public GraphicsStateCollection() { }

        public GraphicsStateCollection(string filePath)
        {
            if (!File.Exists(filePath)) return;
            try
            {
                var json = JObject.Parse(File.ReadAllText(filePath));
                variantCount = (int?)json["variantCount"] ?? 0;
                totalGraphicsStateCount = (int?)json["totalGraphicsStateCount"] ?? 0;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"GraphicsStateCollection: cannot read {filePath}: {e.Message}");
            }
        }

        public int variantCount { get; private set; }
        public int totalGraphicsStateCount { get; private set; }
        public bool isTracing { get; private set; }

        public bool BeginTrace() => isTracing = true;
        public void EndTrace() => isTracing = false;

        /// <summary>No GPU, nothing to warm up: the returned handle is already complete.</summary>
        public JobHandle WarmUpProgressively(int count, JobHandle dependency = default) => default;

        public bool SaveToFile(string filePath)
        {
            File.WriteAllText(filePath, new JObject { ["variantCount"] = variantCount, ["totalGraphicsStateCount"] = totalGraphicsStateCount }.ToString());
            return true;
        }
    }
}

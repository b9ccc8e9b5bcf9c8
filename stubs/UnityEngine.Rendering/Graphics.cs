// Stand-in for UnityEngine's immediate drawing (Graphics, GL), QualitySettings and SystemInfo: no GPU; drawing calls only keep state.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        /// <summary>Nothing is drawn by the stand-in.</summary>
        public static void Blit(Texture source, RenderTexture dest) { }

        public static void DrawTexture(Rect screenRect, Texture texture, Material mat = null) { }
    }

    /// <summary>Immediate-mode drawing: the stand-in tracks the matrix stack and the open primitive, and draws nothing.</summary>
    public static class GL
    {
        public const int QUADS = 7;

        static int matrixDepth;
        static int openPrimitive = -1;

        public static void PushMatrix() => matrixDepth++;

        public static void PopMatrix()
        {
            if (matrixDepth == 0) Debug.LogError("GL.PopMatrix without a matching PushMatrix");
            else matrixDepth--;
        }

        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }

        public static void Begin(int mode) => openPrimitive = mode;

        public static void End()
        {
            if (openPrimitive < 0) Debug.LogError("GL.End without a matching GL.Begin");
            openPrimitive = -1;
        }

        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex(Vector3 v) { }
    }

    public static class QualitySettings
    {
        static int level = 5;

        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };

        public static int GetQualityLevel() => level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            level = Mathf.Clamp(index, 0, names.Length - 1);
        }
    }

    /// <summary>The device the stand-in runs on: no graphics device.</summary>
    public static class SystemInfo
    {
        public static bool supportsParallelPSOCreation => false;
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    /// <summary>Editor-only scene drawing: does nothing.</summary>
    public static class Gizmos
    {
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }
}

// Stand-in for ALINE (Drawing): debug drawing; the commands draw nothing here.
using System;
using UnityEngine;

namespace Drawing
{
    public static class Draw
    {
        /// <summary>
        /// Commands do nothing in this stub, unlike ALINE, where Draw.ingame draws in the game view
        /// as well as the scene view.
        /// </summary>
        public static CommandBuilder ingame => default;
    }

    public struct CommandBuilder
    {
        public struct ScopeLineWidth : IDisposable { public void Dispose() { } }
        public struct ScopeColor : IDisposable { public void Dispose() { } }
        public struct ScopeMatrix : IDisposable { public void Dispose() { } }

        public CommandBuilder2D xz => default;

        public ScopeLineWidth WithLineWidth(float pixels) => default;
        public ScopeColor WithColor(Color color) => default;
        public ScopeMatrix WithMatrix(Matrix4x4 matrix) => default;
        public ScopeMatrix InLocalSpace(Transform transform) => default;

        public void Arrow(Vector3 from, Vector3 to) { }
        public void WireSphere(Vector3 position, float radius) { }
        public void SphereOutline(Vector3 center, float radius) { }
        public void SphereOutline(Vector3 center, float radius, Color color) { }
        public void SolidArc(Vector3 center, Vector3 start, Vector3 end) { }
        public void SolidBox(Vector3 center, Vector3 size, Color color) { }
        public void Label3D(Vector3 position, Quaternion rotation, string text, float size) { }
    }

    public struct CommandBuilder2D
    {
        public void Circle(Vector3 center, float radius, Color color) { }
    }

    /// <summary>A MonoBehaviour whose gizmos ALINE would draw.</summary>
    public class MonoBehaviourGizmos : MonoBehaviour
    {
    }
}

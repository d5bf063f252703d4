// Stand-in for the Unity engine: meshes and mesh filters hold real geometry arrays (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        internal Vector3[] m_vertices = new Vector3[0];
        internal Vector3[] m_normals = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private List<int[]> m_submeshes = new List<int[]> { new int[0] };

        public Vector3[] vertices { get { return (Vector3[])m_vertices.Clone(); } set { m_vertices = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])m_normals.Clone(); } set { m_normals = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])m_uv.Clone(); } set { m_uv = (Vector2[])value.Clone(); } }
        public int vertexCount { get { return m_vertices.Length; } }
        public int subMeshCount { get { return m_submeshes.Count; } set { while (m_submeshes.Count < value) m_submeshes.Add(new int[0]); m_submeshes.RemoveRange(value, m_submeshes.Count - value); } }

        /// <summary>
        /// All submeshes' triangles; setting them leaves one submesh.
        /// </summary>
        public int[] triangles
        {
            get { return m_submeshes.SelectMany(t => t).ToArray(); }
            // No index is checked against vertexCount here. Unity refuses triangles that point
            // past the vertex array and logs an error.
            set { m_submeshes = new List<int[]> { (int[])value.Clone() }; }
        }

        public int[] GetTriangles(int _submesh) { return (int[])m_submeshes[_submesh].Clone(); }
        public void SetTriangles(int[] _triangles, int _submesh) { m_submeshes[_submesh] = (int[])_triangles.Clone(); }

        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_normals = new Vector3[0];
            m_uv = new Vector2[0];
            m_submeshes = new List<int[]> { new int[0] };
        }

        /// <summary>
        /// Both do nothing in this stub. Unity recomputes the mesh bounds and the tangents from the
        /// mesh data.
        /// </summary>
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }

        internal Mesh Copy()
        {
            var lCopy = new Mesh { name = name + " Instance", m_vertices = m_vertices, m_normals = m_normals, m_uv = m_uv };
            lCopy.m_submeshes = m_submeshes.ToList();
            return lCopy;
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_sharedMesh;
        private bool m_instanced;

        public Mesh sharedMesh { get { return m_sharedMesh; } set { m_sharedMesh = value; m_instanced = false; } }

        /// <summary>
        /// This filter's own copy of the shared mesh, made on first use, as in Unity.
        /// </summary>
        public Mesh mesh
        {
            get
            {
                if (!m_instanced && m_sharedMesh != null)
                {
                    m_sharedMesh = m_sharedMesh.Copy();
                    m_instanced = true;
                }
                return m_sharedMesh;
            }
            set { m_sharedMesh = value; m_instanced = true; }
        }

        internal override void Dump(StringBuilder _builder, string _indent)
        {
            if (m_sharedMesh != null)
            {
                int[] lTriangles = m_sharedMesh.triangles;
                _builder.AppendLine(string.Format("{0}mesh {1}: {2} vertices, {3} triangles{4}{5}", _indent, m_sharedMesh.name, m_sharedMesh.vertexCount, lTriangles.Length / 3,
                    m_sharedMesh.vertexCount > 0 ? ", from " + Player.Format(m_sharedMesh.m_vertices.Aggregate((a, b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z))))
                        + " to " + Player.Format(m_sharedMesh.m_vertices.Aggregate((a, b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)))) : "",
                    m_sharedMesh.m_normals.Length > 0 ? " normal " + Player.Format(m_sharedMesh.m_normals[0]) : "") + (lTriangles.Length >= 3 ? string.Format(", first triangle {0} {1} {2}", lTriangles[0], lTriangles[1], lTriangles[2]) : ""));
            }
        }
    }
}

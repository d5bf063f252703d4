/*
 * Reads Wavefront OBJ geometry into memory once, then fills Unity meshes from it one named group
 * at a time. The constructor reads the whole file into shared position, UV and normal pools and
 * keeps each group's face lines as index triples. UpdateMeshWithGroup later turns one group's
 * faces into mesh arrays. A '#quarerix' marker switches both stages: positions and normals are
 * then kept as written and faces are used as ready 0-based triangles. Otherwise positions are
 * mirrored on x and scaled, faces are fan-triangulated, and 1-based triples are deduplicated into
 * vertices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace QuareRix.Base.Scripts.Common
{
    public class ObjFileGeometryReader
    {
        /// <summary>
        /// These pools are shared by all groups and kept in file order; face triples index into
        /// them.
        /// </summary>
        private List<Vector3> m_v = new List<Vector3>();
        private List<Vector2> m_vt = new List<Vector2>();
        private List<Vector3> m_vn = new List<Vector3>();
        /// <summary>
        /// Set by the first line starting with '#quarerix' and never cleared. Any v or vn lines
        /// read before that point have already been converted the non-quarerix way.
        /// </summary>
        private bool m_isQuarerixObj = false;
        /// <summary>
        /// Applied only to non-quarerix positions; normals and UVs are never scaled.
        /// </summary>
        private float m_scale;

        private Dictionary<string, ObjGroup> m_objGroupByName = new Dictionary<string, ObjGroup>();

        /// <summary>
        /// One face corner as read from the file; a missing UV or normal index is stored as 0.
        /// </summary>
        class ObjVElem
        {
            public int V { get; private set; }
            public int VT { get; private set; }
            public int VN { get; private set; }

            public ObjVElem(int _v, int _vt, int _vn)
            {
                V = _v;
                VT = _vt;
                VN = _vn;
            }
        }

        class ObjFace
        {
            private List<ObjVElem> m_elems = new List<ObjVElem>();

            /// <summary>
            /// Fan triangulation with each triangle's order reversed from the file: corners
            /// [a,b,c,d,e] give (a,c,b), (a,d,c), (a,e,d). The reversal matches the mirroring
            /// caused by negating x. Faces with fewer than three corners yield an empty list.
            /// </summary>
            public List<ObjVElem> Triangles
            {
                get
                {
                    List<ObjVElem> _triangles = new List<ObjVElem>();
                    if (m_elems.Count >= 3)
                    {
                        _triangles = m_elems.GetRange(0, 3);
                        ObjVElem _savedElem = _triangles[1];
                        _triangles[1] = _triangles[2];
                        _triangles[2] = _savedElem;
                        for (int i = 3; i < m_elems.Count; i++)
                        {
                            _triangles.Add(m_elems[0]);
                            _triangles.Add(m_elems[i]);
                            _triangles.Add(m_elems[i-1]);
                        }
                    }
                    return _triangles;
                }
            }

            /// <summary>
            /// Vertex indices only, in file order, without triangulation or reordering; the
            /// quarerix path uses these directly as triangle indices.
            /// </summary>
            public IEnumerable<int> RawIndices
            {
                get
                {
                    foreach (var _elem in m_elems)
                    {
                        yield return _elem.V;
                    }
                }
            }

            public void AddV(int _v, int _vt, int _vn)
            {
                m_elems.Add(new ObjVElem(_v, _vt, _vn));
            }
        }

        class ObjGroup
        {
            public string Name { get; private set; }
            private List<ObjFace> m_faces = new List<ObjFace>();

            public ObjGroup(string _name)
            {
                Name = _name;
            }

            public IEnumerable<ObjFace> Faces
            {
                get
                {
                    foreach (var _face in m_faces)
                    {
                        yield return _face;
                    }
                }
            }

            /// <summary>
            /// Corners are split on single spaces, and each needs at least two slashes, such as
            /// '5/2/7' or '5//7'. A bare '5' or '5/2' makes the index access throw, and a
            /// non-numeric vertex part makes int.Parse throw.
            /// </summary>
            public void AddFace(string _face)
            {
                ObjFace _newFace = new ObjFace();
                string[] _vs = _face.Split(' ');
                foreach (var _v in _vs)
                {
                    string[] _values = _v.Split('/');

                    int _v1 = int.Parse(_values[0]);
                    string _vt = _values[1];
                    int _vt1 = 0;
                    if (!string.IsNullOrEmpty(_vt))
                    {
                        _vt1 = int.Parse(_vt);
                    }
                    string _vn = _values[2];
                    int _vn1 = 0;
                    if (!string.IsNullOrEmpty(_vn))
                    {
                        _vn1 = int.Parse(_vn);
                    }
                    _newFace.AddV(_v1, _vt1, _vn1);
                }

                m_faces.Add(_newFace);
            }
        }

        private static float ParseFloat(string _str)
        {
            // Invariant culture keeps '.' as the decimal separator whatever the machine's locale.
            return float.Parse(_str, CultureInfo.InvariantCulture);
        }

        private string GetGroupName(string _groupLine)
        {
            // Substring(2) drops the 'g ' prefix. The first token ending in '_mesh' names the
            // group, so 'g body_mesh extra' gives 'body_mesh'. Without such a token all tokens are
            // rejoined, so 'g a b' gives 'a b'.
            string[] _groupDescs = _groupLine.Substring(2).Split(' ');
            foreach (var _groupDesc in _groupDescs)
            {
                if (_groupDesc.EndsWith("_mesh"))
                {
                    return _groupDesc;
                }
            }
            return string.Join(" ", _groupDescs);
        }

        public ObjFileGeometryReader(string _filePath, float _scale = 0.01f)
        {
            m_scale = _scale;

            var _lines = File.ReadAllLines(_filePath);
            ObjGroup _curGroup = null;
            foreach (var _lineRaw in _lines)
            {
                // Each pair of spaces becomes one, so three spaces shrink to two rather than one
                // before the splits below.
                string _line = _lineRaw.Replace("  ", " ").Trim();

                if (_line.StartsWith("#quarerix"))
                {
                    m_isQuarerixObj = true;
                }

                // A repeated group name reuses the existing group, so faces from separate 'g'
                // blocks with the same name are merged.
                if (_line.StartsWith("g "))
                {
                    string _groupName = GetGroupName(_line);
                    if (!m_objGroupByName.TryGetValue(_groupName, out _curGroup))
                    {
                        _curGroup = new ObjGroup(_groupName);
                        m_objGroupByName.Add(_groupName, _curGroup);
                    }
                }
                // Example without the marker, at the default scale of 0.01: 'v 100 50 20' is
                // stored as (-1, 0.5, 0.2).
                if (_line.StartsWith("v "))
                {
                    float[] _p = _line.Substring(2).Split(' ').Select(ParseFloat).ToArray();
                    if (m_isQuarerixObj)
                    {
                        m_v.Add(new Vector3(_p[0], _p[1], _p[2]));
                    }
                    else
                    {
                        m_v.Add(new Vector3(-m_scale * _p[0], m_scale * _p[1], m_scale * _p[2]));
                    }
                }
                else if (_line.StartsWith("vt "))
                {
                    float[] _p = _line.Substring(3).Split(' ').Select(ParseFloat).ToArray();
                    m_vt.Add(new Vector2(_p[0], _p[1]));
                }
                else if (_line.StartsWith("vn "))
                {
                    float[] _p = _line.Substring(3).Split(' ').Select(ParseFloat).ToArray();
                    if (m_isQuarerixObj)
                    {
                        m_vn.Add(new Vector3(_p[0], _p[1], _p[2]));
                    }
                    else
                    {
                        // Normals are mirrored on x like positions but not scaled;
                        // UpdateMeshWithGroup normalizes them later, on this path only.
                        m_vn.Add(new Vector3(-_p[0], _p[1], _p[2]));
                    }
                }

                // Face lines need a preceding 'g ' line, since _curGroup stays null until one is
                // seen.
                if (_line.StartsWith("f "))
                {
                    _curGroup.AddFace(_line.Substring(2));
                }
            }

            foreach (var _groupName in m_objGroupByName.Keys)
            {
                ObjGroup _objGroup;
                if (m_objGroupByName.TryGetValue(_groupName, out _objGroup))
                {
                    Debug.LogFormat("Group: \"{0}\" - {1} faces", _objGroup.Name, _objGroup.Faces.Count());
                }
                else
                {
                    Debug.LogFormat("Group: \"{0}\" not found", _groupName);
                }
            }
        }

        /// <summary>
        /// Replaces the mesh contents with the named group's geometry. If no such group exists it
        /// only logs, and the mesh is left untouched.
        /// </summary>
        public void UpdateMeshWithGroup(Mesh _mesh, string _groupName)
        {
            ObjGroup _objGroup;
            if (m_objGroupByName.TryGetValue(_groupName, out _objGroup))
            {
                List<Vector3> _vertices = new List<Vector3>();
                List<Vector2> _uv = new List<Vector2>();
                List<Vector3> _normals = new List<Vector3>();
                List<int> _triangles = new List<int>();

                // Quarerix files are taken as already triangulated and 0-based, with vertex, UV
                // and normal pools aligned by index. Each group uses one contiguous block of those
                // pools.
                if (m_isQuarerixObj)
                {
                    List<int> _rawIndices = new List<int>();
                    foreach (var _face in _objGroup.Faces)
                    {
                        _rawIndices.AddRange(_face.RawIndices);
                    }
                    // Only the lowest and highest referenced indices matter. Pool entries from min
                    // to max are copied in full, and every index is rebased by subtracting min.
                    // Example: indices 10, 12, 11 copy entries 10 through 12 and become 0, 2, 1.
                    // m_vt and m_vn must cover that range as well. A group without faces copies
                    // nothing.
                    int _minI = int.MaxValue;
                    int _maxI = int.MinValue;
                    for (int i = 0; i < _rawIndices.Count; i++)
                    {
                        if (_rawIndices[i] < _minI)
                        {
                            _minI = _rawIndices[i];
                        }
                        if (_rawIndices[i] > _maxI)
                        {
                            _maxI = _rawIndices[i];
                        }
                    }
                    for (int i = _minI; i <= _maxI; i++)
                    {
                        _vertices.Add(m_v[i]);
                        _uv.Add(m_vt[i]);
                        _normals.Add(m_vn[i]);
                    }
                    for (int i = 0; i < _rawIndices.Count; i++)
                    {
                        _triangles.Add(_rawIndices[i] - _minI);
                    }
                }
                else
                {
                    // Each distinct v/vt/vn combination becomes one mesh vertex, and corners
                    // sharing a key reuse its index. A quad split into two triangles therefore
                    // yields four vertices and six indices.
                    Dictionary<string, int> _rows = new Dictionary<string, int>();
                    foreach (var _face in _objGroup.Faces)
                    {
                        foreach (var _triangle in _face.Triangles)
                        {
                            int _i;
                            string _rowKey = string.Format("{0}/{1}/{2}", _triangle.V, _triangle.VT, _triangle.VN);
                            if (!_rows.TryGetValue(_rowKey, out _i))
                            {
                                // File indices are 1-based, hence the minus one. A corner stored
                                // with UV or normal 0 indexes -1 and throws.
                                _vertices.Add(m_v[_triangle.V - 1]);
                                _uv.Add(m_vt[_triangle.VT - 1]);
                                _normals.Add(m_vn[_triangle.VN - 1].normalized);
                                _i = _vertices.Count - 1;
                                _rows.Add(_rowKey, _i);
                            }

                            _triangles.Add(_i);
                        }
                    }
                }

                // Clearing first lets Unity accept a vertex array shorter than the old one.
                // Triangles are set after the vertices because Unity checks them against the
                // current vertex count, and tangents are computed from the normals and UVs set
                // above.
                _mesh.Clear();
                _mesh.vertices = _vertices.ToArray();
                _mesh.uv = _uv.ToArray();
                _mesh.normals = _normals.ToArray();
                _mesh.triangles = _triangles.ToArray();
                _mesh.RecalculateTangents();
                _mesh.RecalculateBounds();
            }
            else
            {
                Debug.LogFormat("Group {0} not found", _groupName);
            }
        }

    }
}

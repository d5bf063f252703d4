// Stand-in for the Unity engine: the value types and maths (Vector2/3/4, Quaternion with Unity's
// Z-X-Y Euler order, Matrix4x4, Color, Rect, Mathf, Random), as Unity documents them.
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float _x, float _y)
        {
            x = _x;
            y = _y;
        }

        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 one { get { return new Vector2(1, 1); } }
        public float sqrMagnitude { get { return x * x + y * y; } }
        public float magnitude { get { return Mathf.Sqrt(sqrMagnitude); } }

        public static Vector2 operator +(Vector2 _a, Vector2 _b) { return new Vector2(_a.x + _b.x, _a.y + _b.y); }
        public static Vector2 operator -(Vector2 _a, Vector2 _b) { return new Vector2(_a.x - _b.x, _a.y - _b.y); }
        public static Vector2 operator *(Vector2 _a, float _d) { return new Vector2(_a.x * _d, _a.y * _d); }
        public static bool operator ==(Vector2 _a, Vector2 _b) { return (_a - _b).sqrMagnitude < 1e-10f; }
        public static bool operator !=(Vector2 _a, Vector2 _b) { return !(_a == _b); }
        public static implicit operator Vector2(Vector3 _v) { return new Vector2(_v.x, _v.y); }
        public static implicit operator Vector3(Vector2 _v) { return new Vector3(_v.x, _v.y, 0); }
        public override bool Equals(object _other) { return _other is Vector2 v && x.Equals(v.x) && y.Equals(v.y); }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y); }
    }

    [Serializable]
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float _x, float _y, float _z)
        {
            x = _x;
            y = _y;
            z = _z;
        }

        public Vector3(float _x, float _y) : this(_x, _y, 0f)
        {
        }

        public float this[int _index]
        {
            // Any index other than 0 or 1 reads z here, so 3 or -1 gives z; Unity throws
            // IndexOutOfRangeException for an index outside 0 to 2. The setter likewise writes z.
            get { return _index == 0 ? x : _index == 1 ? y : z; }
            set { if (_index == 0) x = value; else if (_index == 1) y = value; else z = value; }
        }

        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
        public static Vector3 down { get { return new Vector3(0, -1, 0); } }
        public static Vector3 right { get { return new Vector3(1, 0, 0); } }
        public static Vector3 left { get { return new Vector3(-1, 0, 0); } }
        public static Vector3 forward { get { return new Vector3(0, 0, 1); } }
        public static Vector3 back { get { return new Vector3(0, 0, -1); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return Mathf.Sqrt(sqrMagnitude); } }

        public Vector3 normalized
        {
            get
            {
                float lMagnitude = magnitude;
                return lMagnitude > 1e-5f ? this / lMagnitude : zero;
            }
        }

        public static float Dot(Vector3 _a, Vector3 _b) { return _a.x * _b.x + _a.y * _b.y + _a.z * _b.z; }

        public static Vector3 Cross(Vector3 _a, Vector3 _b)
        {
            return new Vector3(_a.y * _b.z - _a.z * _b.y, _a.z * _b.x - _a.x * _b.z, _a.x * _b.y - _a.y * _b.x);
        }

        public static Vector3 Scale(Vector3 _a, Vector3 _b) { return new Vector3(_a.x * _b.x, _a.y * _b.y, _a.z * _b.z); }
        public static float Distance(Vector3 _a, Vector3 _b) { return (_a - _b).magnitude; }
        public static Vector3 Lerp(Vector3 _a, Vector3 _b, float _t) { _t = Mathf.Clamp01(_t); return _a + (_b - _a) * _t; }

        public static Vector3 ProjectOnPlane(Vector3 _vector, Vector3 _planeNormal)
        {
            float lSqrMag = Dot(_planeNormal, _planeNormal);
            return lSqrMag < Mathf.Epsilon ? _vector : _vector - _planeNormal * (Dot(_vector, _planeNormal) / lSqrMag);
        }

        public static float Angle(Vector3 _from, Vector3 _to)
        {
            float lDenominator = Mathf.Sqrt(_from.sqrMagnitude * _to.sqrMagnitude);
            if (lDenominator < 1e-15f)
            {
                return 0f;
            }
            return (float)Math.Acos(Mathf.Clamp(Dot(_from, _to) / lDenominator, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public static float SignedAngle(Vector3 _from, Vector3 _to, Vector3 _axis)
        {
            float lAngle = Angle(_from, _to);
            return Dot(_axis, Cross(_from, _to)) < 0f ? -lAngle : lAngle;
        }

        public static Vector3 operator +(Vector3 _a, Vector3 _b) { return new Vector3(_a.x + _b.x, _a.y + _b.y, _a.z + _b.z); }
        public static Vector3 operator -(Vector3 _a, Vector3 _b) { return new Vector3(_a.x - _b.x, _a.y - _b.y, _a.z - _b.z); }
        public static Vector3 operator -(Vector3 _a) { return new Vector3(-_a.x, -_a.y, -_a.z); }
        public static Vector3 operator *(Vector3 _a, float _d) { return new Vector3(_a.x * _d, _a.y * _d, _a.z * _d); }
        public static Vector3 operator *(float _d, Vector3 _a) { return _a * _d; }
        public static Vector3 operator /(Vector3 _a, float _d) { return new Vector3(_a.x / _d, _a.y / _d, _a.z / _d); }
        public static bool operator ==(Vector3 _a, Vector3 _b) { return (_a - _b).sqrMagnitude < 1e-10f; }
        public static bool operator !=(Vector3 _a, Vector3 _b) { return !(_a == _b); }
        public override bool Equals(object _other) { return _other is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z); }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z); }
    }

    [Serializable]
    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float _x, float _y, float _z, float _w)
        {
            x = _x;
            y = _y;
            z = _z;
            w = _w;
        }

        public float this[int _index]
        {
            // Any index other than 0, 1 or 2 reads w here, so 4 or -1 gives w; Unity throws
            // IndexOutOfRangeException for an index outside 0 to 3. The setter likewise writes w.
            get { return _index == 0 ? x : _index == 1 ? y : _index == 2 ? z : w; }
            set { if (_index == 0) x = value; else if (_index == 1) y = value; else if (_index == 2) z = value; else w = value; }
        }

        public static implicit operator Vector3(Vector4 _v) { return new Vector3(_v.x, _v.y, _v.z); }
        public static implicit operator Vector4(Vector3 _v) { return new Vector4(_v.x, _v.y, _v.z, 0f); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2}, {3:F2})", x, y, z, w); }
    }

    [Serializable]
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float _x, float _y, float _z, float _w)
        {
            x = _x;
            y = _y;
            z = _z;
            w = _w;
        }

        public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

        public static Quaternion AngleAxis(float _angle, Vector3 _axis)
        {
            Vector3 lAxis = _axis.normalized;
            double lHalf = _angle * Mathf.Deg2Rad * 0.5;
            float lSin = (float)Math.Sin(lHalf);
            return new Quaternion(lAxis.x * lSin, lAxis.y * lSin, lAxis.z * lSin, (float)Math.Cos(lHalf));
        }

        /// <summary>
        /// Rotates z degrees around the z axis, then x around x, then y around y.
        /// </summary>
        public static Quaternion Euler(float _x, float _y, float _z)
        {
            return AngleAxis(_y, Vector3.up) * AngleAxis(_x, Vector3.right) * AngleAxis(_z, Vector3.forward);
        }

        public static Quaternion Euler(Vector3 _euler)
        {
            return Euler(_euler.x, _euler.y, _euler.z);
        }

        public static Quaternion Inverse(Quaternion _q)
        {
            float lNorm = _q.x * _q.x + _q.y * _q.y + _q.z * _q.z + _q.w * _q.w;
            return new Quaternion(-_q.x / lNorm, -_q.y / lNorm, -_q.z / lNorm, _q.w / lNorm);
        }

        public Quaternion normalized
        {
            get
            {
                double lNorm = Math.Sqrt((double)x * x + (double)y * y + (double)z * z + (double)w * w);
                return lNorm < 1e-30 ? identity : new Quaternion((float)(x / lNorm), (float)(y / lNorm), (float)(z / lNorm), (float)(w / lNorm));
            }
        }

        /// <summary>
        /// In [0, 360), decomposed in the same Z-X-Y order as Euler (in double precision).
        /// </summary>
        public Vector3 eulerAngles
        {
            get
            {
                double lNorm = Math.Sqrt((double)x * x + (double)y * y + (double)z * z + (double)w * w);
                double qx = x / lNorm, qy = y / lNorm, qz = z / lNorm, qw = w / lNorm;
                double m00 = 1 - 2 * (qy * qy + qz * qz), m02 = 2 * (qx * qz + qw * qy), m10 = 2 * (qx * qy + qw * qz);
                double m11 = 1 - 2 * (qx * qx + qz * qz), m12 = 2 * (qy * qz - qw * qx), m20 = 2 * (qx * qz - qw * qy), m22 = 1 - 2 * (qx * qx + qy * qy);
                double lCosX = Math.Sqrt(m02 * m02 + m22 * m22);
                double lX = Math.Atan2(-m12, lCosX), lY, lZ;
                if (lCosX > 1e-6)
                {
                    lY = Math.Atan2(m02, m22);
                    lZ = Math.Atan2(m10, m11);
                }
                else
                {
                    lY = Math.Atan2(-m20, m00);
                    lZ = 0;
                }
                return new Vector3(Wrap((float)(lX * 180 / Math.PI)), Wrap((float)(lY * 180 / Math.PI)), Wrap((float)(lZ * 180 / Math.PI)));
            }
            set { this = Euler(value); }
        }

        private static float Wrap(float _degrees)
        {
            float lResult = _degrees % 360f;
            if (lResult < 0f)
            {
                lResult += 360f;
            }
            return lResult >= 360f ? 0f : lResult + 0f;
        }

        public static Quaternion operator *(Quaternion _a, Quaternion _b)
        {
            return new Quaternion(
                _a.w * _b.x + _a.x * _b.w + _a.y * _b.z - _a.z * _b.y,
                _a.w * _b.y + _a.y * _b.w + _a.z * _b.x - _a.x * _b.z,
                _a.w * _b.z + _a.z * _b.w + _a.x * _b.y - _a.y * _b.x,
                _a.w * _b.w - _a.x * _b.x - _a.y * _b.y - _a.z * _b.z);
        }

        /// <summary>
        /// Computed in double precision, so right angles come out exact.
        /// </summary>
        public static Vector3 operator *(Quaternion _q, Vector3 _v)
        {
            double x = _q.x, y = _q.y, z = _q.z, w = _q.w;
            // v + 2 w (q x v) + 2 q x (q x v)
            double tx = 2 * (y * _v.z - z * _v.y), ty = 2 * (z * _v.x - x * _v.z), tz = 2 * (x * _v.y - y * _v.x);
            return new Vector3((float)(_v.x + w * tx + y * tz - z * ty), (float)(_v.y + w * ty + z * tx - x * tz), (float)(_v.z + w * tz + x * ty - y * tx));
        }

        public static bool operator ==(Quaternion _a, Quaternion _b)
        {
            // Taking the absolute value makes q and -q, which give the same rotation, compare
            // equal here. Unity compares the dot product itself against 1 - 1e-6, so it calls such
            // a pair unequal.
            return Math.Abs(_a.x * _b.x + _a.y * _b.y + _a.z * _b.z + _a.w * _b.w) > 1f - 1e-6f;
        }

        public static bool operator !=(Quaternion _a, Quaternion _b) { return !(_a == _b); }
        public override bool Equals(object _other) { return _other is Quaternion q && x.Equals(q.x) && y.Equals(q.y) && z.Equals(q.z) && w.Equals(q.w); }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w); }
    }

    /// <summary>
    /// Column-major like Unity's; the indexer is [row, column].
    /// </summary>
    [Serializable]
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public Matrix4x4(Vector4 _column0, Vector4 _column1, Vector4 _column2, Vector4 _column3)
        {
            m00 = _column0.x; m10 = _column0.y; m20 = _column0.z; m30 = _column0.w;
            m01 = _column1.x; m11 = _column1.y; m21 = _column1.z; m31 = _column1.w;
            m02 = _column2.x; m12 = _column2.y; m22 = _column2.z; m32 = _column2.w;
            m03 = _column3.x; m13 = _column3.y; m23 = _column3.z; m33 = _column3.w;
        }

        public float this[int _row, int _column]
        {
            get { return this[_row + _column * 4]; }
            set { this[_row + _column * 4] = value; }
        }

        public float this[int _index]
        {
            get
            {
                switch (_index)
                {
                    case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
                    case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
                    case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
                    case 12: return m03; case 13: return m13; case 14: return m23; case 15: return m33;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
            set
            {
                switch (_index)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        public static Matrix4x4 zero { get { return new Matrix4x4(); } }

        public static Matrix4x4 identity
        {
            get { return new Matrix4x4(new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, 1, 0), new Vector4(0, 0, 0, 1)); }
        }

        public Vector4 GetColumn(int _index)
        {
            return new Vector4(this[0, _index], this[1, _index], this[2, _index], this[3, _index]);
        }

        public void SetColumn(int _index, Vector4 _column)
        {
            for (int i = 0; i < 4; i++)
            {
                this[i, _index] = _column[i];
            }
        }

        public static Matrix4x4 Rotate(Quaternion _q)
        {
            float x = _q.x * 2f, y = _q.y * 2f, z = _q.z * 2f;
            float xx = _q.x * x, yy = _q.y * y, zz = _q.z * z, xy = _q.x * y, xz = _q.x * z, yz = _q.y * z;
            float wx = _q.w * x, wy = _q.w * y, wz = _q.w * z;
            Matrix4x4 m = identity;
            m.m00 = 1f - (yy + zz); m.m10 = xy + wz; m.m20 = xz - wy;
            m.m01 = xy - wz; m.m11 = 1f - (xx + zz); m.m21 = yz + wx;
            m.m02 = xz + wy; m.m12 = yz - wx; m.m22 = 1f - (xx + yy);
            return m;
        }

        public static Matrix4x4 TRS(Vector3 _position, Quaternion _rotation, Vector3 _scale)
        {
            Matrix4x4 m = Rotate(_rotation);
            for (int i = 0; i < 3; i++)
            {
                m[i, 0] *= _scale.x;
                m[i, 1] *= _scale.y;
                m[i, 2] *= _scale.z;
            }
            m.m03 = _position.x;
            m.m13 = _position.y;
            m.m23 = _position.z;
            return m;
        }

        public void SetTRS(Vector3 _position, Quaternion _rotation, Vector3 _scale)
        {
            this = TRS(_position, _rotation, _scale);
        }

        public static Matrix4x4 operator *(Matrix4x4 _a, Matrix4x4 _b)
        {
            Matrix4x4 lResult = new Matrix4x4();
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    lResult[r, c] = _a[r, 0] * _b[0, c] + _a[r, 1] * _b[1, c] + _a[r, 2] * _b[2, c] + _a[r, 3] * _b[3, c];
                }
            }
            return lResult;
        }

        public Vector3 MultiplyPoint3x4(Vector3 _p)
        {
            return new Vector3(
                m00 * _p.x + m01 * _p.y + m02 * _p.z + m03,
                m10 * _p.x + m11 * _p.y + m12 * _p.z + m13,
                m20 * _p.x + m21 * _p.y + m22 * _p.z + m23);
        }

        public Vector3 MultiplyVector(Vector3 _v)
        {
            return new Vector3(
                m00 * _v.x + m01 * _v.y + m02 * _v.z,
                m10 * _v.x + m11 * _v.y + m12 * _v.z,
                m20 * _v.x + m21 * _v.y + m22 * _v.z);
        }

        /// <summary>
        /// Gauss-Jordan inverse; zero for a singular matrix, as Unity.
        /// </summary>
        public Matrix4x4 inverse
        {
            get
            {
                double[,] a = new double[4, 8];
                for (int r = 0; r < 4; r++)
                {
                    for (int c = 0; c < 4; c++)
                    {
                        a[r, c] = this[r, c];
                    }
                    a[r, r + 4] = 1;
                }
                for (int c = 0; c < 4; c++)
                {
                    int lPivot = c;
                    for (int r = c + 1; r < 4; r++)
                    {
                        if (Math.Abs(a[r, c]) > Math.Abs(a[lPivot, c])) lPivot = r;
                    }
                    if (Math.Abs(a[lPivot, c]) < 1e-12)
                    {
                        return zero;
                    }
                    for (int k = 0; k < 8; k++)
                    {
                        double lSwap = a[c, k]; a[c, k] = a[lPivot, k]; a[lPivot, k] = lSwap;
                    }
                    double lDiv = a[c, c];
                    for (int k = 0; k < 8; k++) a[c, k] /= lDiv;
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == c) continue;
                        double lFactor = a[r, c];
                        for (int k = 0; k < 8; k++) a[r, k] -= lFactor * a[c, k];
                    }
                }
                Matrix4x4 lResult = new Matrix4x4();
                for (int r = 0; r < 4; r++)
                {
                    for (int c = 0; c < 4; c++)
                    {
                        lResult[r, c] = (float)a[r, c + 4];
                    }
                }
                return lResult;
            }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0:F5}\t{1:F5}\t{2:F5}\t{3:F5}\n{4:F5}\t{5:F5}\t{6:F5}\t{7:F5}\n{8:F5}\t{9:F5}\t{10:F5}\t{11:F5}\n{12:F5}\t{13:F5}\t{14:F5}\t{15:F5}\n",
                m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);
        }
    }

    [Serializable]
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float _r, float _g, float _b, float _a)
        {
            r = _r;
            g = _g;
            b = _b;
            a = _a;
        }

        public Color(float _r, float _g, float _b) : this(_r, _g, _b, 1f)
        {
        }

        public static Color black { get { return new Color(0, 0, 0, 1); } }
        public static Color white { get { return new Color(1, 1, 1, 1); } }
        public static Color red { get { return new Color(1, 0, 0, 1); } }
        public static Color clear { get { return new Color(0, 0, 0, 0); } }

        public static Color Lerp(Color _a, Color _b, float _t)
        {
            _t = Mathf.Clamp01(_t);
            return new Color(_a.r + (_b.r - _a.r) * _t, _a.g + (_b.g - _a.g) * _t, _a.b + (_b.b - _a.b) * _t, _a.a + (_b.a - _a.a) * _t);
        }

        /// <summary>
        /// Each channel is compared exactly here. Unity compares the two colors as Vector4 values,
        /// whose == allows a squared difference below 1e-10, so colors that differ by rounding are
        /// equal there but not here.
        /// </summary>
        public static bool operator ==(Color _a, Color _b) { return _a.r == _b.r && _a.g == _b.g && _a.b == _b.b && _a.a == _b.a; }
        public static bool operator !=(Color _a, Color _b) { return !(_a == _b); }
        public override bool Equals(object _other) { return _other is Color c && this == c; }
        public override int GetHashCode() { return r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ (a.GetHashCode() >> 1); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a); }
    }

    [Serializable]
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float _x, float _y, float _width, float _height)
        {
            x = _x;
            y = _y;
            width = _width;
            height = _height;
        }

        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height); }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static readonly float Epsilon = float.Epsilon;

        public static float Abs(float _f) { return Math.Abs(_f); }
        public static int Abs(int _i) { return Math.Abs(_i); }
        public static float Sqrt(float _f) { return (float)Math.Sqrt(_f); }
        public static float Sin(float _f) { return (float)Math.Sin(_f); }
        public static float Cos(float _f) { return (float)Math.Cos(_f); }
        public static float Asin(float _f) { return (float)Math.Asin(_f); }
        public static float Atan2(float _y, float _x) { return (float)Math.Atan2(_y, _x); }
        public static float Pow(float _f, float _p) { return (float)Math.Pow(_f, _p); }
        public static float Log(float _f, float _p) { return (float)Math.Log(_f, _p); }
        public static float Ceil(float _f) { return (float)Math.Ceiling(_f); }
        public static float Round(float _f) { return (float)Math.Round(_f); }
        public static int FloorToInt(float _f) { return (int)Math.Floor(_f); }
        public static float Max(float _a, float _b) { return _a > _b ? _a : _b; }
        public static int Max(int _a, int _b) { return _a > _b ? _a : _b; }
        public static float Min(float _a, float _b) { return _a < _b ? _a : _b; }
        public static float Clamp(float _value, float _min, float _max) { return _value < _min ? _min : _value > _max ? _max : _value; }
        public static float Clamp01(float _value) { return Clamp(_value, 0f, 1f); }
        public static float Lerp(float _a, float _b, float _t) { return _a + (_b - _a) * Clamp01(_t); }
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        /// <summary>
        /// _max is exclusive.
        /// </summary>
        public static int Range(int _min, int _max)
        {
            lock (s_random)
            {
                return _max <= _min ? _min : s_random.Next(_min, _max);
            }
        }

        public static float Range(float _min, float _max)
        {
            lock (s_random)
            {
                // NextDouble stays below 1, so the result reaches _max only through float
                // rounding. Unity's float Range includes its maximum.
                return _min + (float)s_random.NextDouble() * (_max - _min);
            }
        }
    }
}

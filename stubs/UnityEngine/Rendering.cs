// Stand-in for the Unity engine: textures with real pixels (PNG/JPG through StbImageSharp and
// StbImageWriteSharp), materials as named property sets, renderers and cameras. It is a plain
// stand-in of a renderer: a camera clears its target to the background colour (no geometry is
// drawn), then runs OnRenderImage; Graphics.Blit copies pixels; shaders are named placeholders.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum RenderTextureReadWrite
    {
        Default = 0
    }

    /// <summary>
    /// Pixels are RGBA bytes, rows from the bottom, as Unity's texture coordinates.
    /// </summary>
    public class Texture : Object
    {
        internal int m_width;
        internal int m_height;
        internal byte[] m_pixels = new byte[0];

        public virtual int width { get { return m_width; } set { Resize(value, m_height); } }
        public virtual int height { get { return m_height; } set { Resize(m_width, value); } }

        internal void Resize(int _width, int _height)
        {
            m_width = _width;
            m_height = _height;
            m_pixels = new byte[Math.Max(0, _width * _height * 4)];
        }

        internal Color Pixel(int _x, int _y)
        {
            int i = (_y * m_width + _x) * 4;
            return new Color(m_pixels[i] / 255f, m_pixels[i + 1] / 255f, m_pixels[i + 2] / 255f, m_pixels[i + 3] / 255f);
        }

        internal void SetPixelBytes(int _x, int _y, Color _color)
        {
            int i = (_y * m_width + _x) * 4;
            m_pixels[i] = ToByte(_color.r);
            m_pixels[i + 1] = ToByte(_color.g);
            m_pixels[i + 2] = ToByte(_color.b);
            m_pixels[i + 3] = ToByte(_color.a);
        }

        private static byte ToByte(float _value)
        {
            return (byte)Math.Round(Mathf.Clamp01(_value) * 255f);
        }

        internal void Fill(Color _color)
        {
            if (m_pixels.Length == 0)
            {
                return;
            }
            SetPixelBytes(0, 0, _color);
            for (int i = 4; i < m_pixels.Length; i += 4)
            {
                Buffer.BlockCopy(m_pixels, 0, m_pixels, i, 4);
            }
        }

        /// <summary>
        /// Nearest-pixel copy of the whole of _source over the whole of this texture.
        /// </summary>
        internal void CopyScaled(Texture _source)
        {
            if (_source.m_width == m_width && _source.m_height == m_height)
            {
                Buffer.BlockCopy(_source.m_pixels, 0, m_pixels, 0, m_pixels.Length);
                return;
            }
            for (int y = 0; y < m_height; y++)
            {
                int lSourceY = y * _source.m_height / Math.Max(1, m_height);
                for (int x = 0; x < m_width; x++)
                {
                    Buffer.BlockCopy(_source.m_pixels, (lSourceY * _source.m_width + x * _source.m_width / m_width) * 4, m_pixels, (y * m_width + x) * 4, 4);
                }
            }
        }

        internal Color Average()
        {
            if (m_pixels.Length == 0)
            {
                return Color.clear;
            }
            long[] lSums = new long[4];
            for (int i = 0; i < m_pixels.Length; i++)
            {
                lSums[i % 4] += m_pixels[i];
            }
            float lCount = m_pixels.Length / 4 * 255f;
            return new Color(lSums[0] / lCount, lSums[1] / lCount, lSums[2] / lCount, lSums[3] / lCount);
        }

        internal virtual string Describe()
        {
            return string.Format("{0} {1}x{2} average {3}", string.IsNullOrEmpty(name) ? GetType().Name : name, m_width, m_height, Average());
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D s_white;
        private static Texture2D s_black;

        public Texture2D(int _width, int _height) : this(_width, _height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The mip chain argument is ignored: a texture here holds one level of pixels only.
        /// </summary>
        public Texture2D(int _width, int _height, TextureFormat _format, bool _mipChain)
        {
            format = _format;
            Resize(_width, _height);
        }

        public TextureFormat format { get; private set; }

        public static Texture2D whiteTexture { get { return s_white ?? (s_white = Solid("UnityWhite", Color.white)); } }
        public static Texture2D blackTexture { get { return s_black ?? (s_black = Solid("UnityBlack", Color.clear)); } }

        private static Texture2D Solid(string _name, Color _color)
        {
            var lTexture = new Texture2D(4, 4) { name = _name };
            lTexture.Fill(_color);
            return lTexture;
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here; Unity clamps or repeats
        /// them according to the texture's wrap mode, which defaults to repeat.
        /// </summary>
        public Color GetPixel(int _x, int _y) { return Pixel(Math.Clamp(_x, 0, m_width - 1), Math.Clamp(_y, 0, m_height - 1)); }
        public void SetPixel(int _x, int _y, Color _color) { SetPixelBytes(_x, _y, _color); }

        /// <summary>
        /// Empty here because SetPixel and ReadPixels already write the pixel array that GetPixel,
        /// encoding and blits read, so changes show at once; in Unity, Apply uploads the CPU-side
        /// changes to the GPU copy of the texture.
        /// </summary>
        public void Apply()
        {
        }

        /// <summary>
        /// Copies the rectangle of RenderTexture.active (the last camera output when null) to (_x, _y).
        /// </summary>
        public void ReadPixels(Rect _source, int _x, int _y)
        {
            Texture lActive = (Texture)RenderTexture.active ?? Camera.s_lastScreen;
            if (lActive == null)
            {
                return;
            }
            for (int y = 0; y < (int)_source.height; y++)
            {
                for (int x = 0; x < (int)_source.width; x++)
                {
                    int lSourceX = (int)_source.x + x, lSourceY = (int)_source.y + y;
                    if (lSourceX < lActive.m_width && lSourceY < lActive.m_height && _x + x < m_width && _y + y < m_height)
                    {
                        Buffer.BlockCopy(lActive.m_pixels, (lSourceY * lActive.m_width + lSourceX) * 4, m_pixels, ((_y + y) * m_width + _x + x) * 4, 4);
                    }
                }
            }
        }

        private byte[] TopDown(int _channels)
        {
            byte[] lResult = new byte[m_width * m_height * _channels];
            for (int y = 0; y < m_height; y++)
            {
                for (int x = 0; x < m_width; x++)
                {
                    for (int c = 0; c < _channels; c++)
                    {
                        lResult[((m_height - 1 - y) * m_width + x) * _channels + c] = m_pixels[(y * m_width + x) * 4 + c];
                    }
                }
            }
            return lResult;
        }

        private byte[] Encode(Action<StbImageWriteSharp.ImageWriter, Stream, byte[], int> _write)
        {
            using (var lStream = new MemoryStream())
            {
                int lChannels = format == TextureFormat.RGB24 ? 3 : 4;
                _write(new StbImageWriteSharp.ImageWriter(), lStream, TopDown(lChannels), lChannels);
                return lStream.ToArray();
            }
        }

        public byte[] EncodeToPNG()
        {
            return Encode((w, s, d, c) => w.WritePng(d, m_width, m_height, (StbImageWriteSharp.ColorComponents)c, s));
        }

        public byte[] EncodeToJPG(int _quality)
        {
            return Encode((w, s, d, c) => w.WriteJpg(d, m_width, m_height, (StbImageWriteSharp.ColorComponents)c, s, Math.Clamp(_quality, 1, 100)));
        }

        public byte[] EncodeToJPG()
        {
            return EncodeToJPG(75);
        }

        /// <summary>
        /// Decodes PNG or JPG data and takes its size; false (and a red 8x8 texture) otherwise.
        /// </summary>
        public bool LoadImage(byte[] _data)
        {
            StbImageSharp.ImageResult lImage;
            try
            {
                lImage = StbImageSharp.ImageResult.FromMemory(_data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                Resize(8, 8);
                Fill(Color.red);
                return false;
            }
            Resize(lImage.Width, lImage.Height);
            for (int y = 0; y < m_height; y++)
            {
                Buffer.BlockCopy(lImage.Data, (m_height - 1 - y) * m_width * 4, m_pixels, y * m_width * 4, m_width * 4);
            }
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int _width, int _height, int _depth)
        {
            depth = _depth;
            Resize(_width, _height);
        }

        /// <summary>
        /// The format and colour-space arguments are ignored; every render texture here holds RGBA
        /// bytes.
        /// </summary>
        public RenderTexture(int _width, int _height, int _depth, RenderTextureFormat _format, RenderTextureReadWrite _readWrite) : this(_width, _height, _depth)
        {
        }

        public int depth { get; set; }

        public bool Create()
        {
            return true;
        }

        /// <summary>
        /// Nothing is freed here: the pixels stay readable after Release, while Unity releases the
        /// GPU memory.
        /// </summary>
        public void Release()
        {
        }
    }

    /// <summary>
    /// A named placeholder: no program runs.
    /// </summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        /// <summary>
        /// Any name gives a shader here, made on first request and shared for that name; Unity
        /// returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string _name)
        {
            lock (s_shaders)
            {
                if (!s_shaders.TryGetValue(_name, out Shader lShader) || lShader == null)
                {
                    s_shaders[_name] = lShader = new Shader { name = _name };
                }
                return lShader;
            }
        }
    }

    /// <summary>
    /// A named set of shader properties; a material has the properties it has been given.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();

        public Material(Shader _shader)
        {
            shader = _shader;
        }

        public Material(Material _source)
        {
            shader = _source.shader;
            name = _source.name;
            foreach (var lProperty in _source.m_properties)
            {
                m_properties[lProperty.Key] = lProperty.Value;
            }
        }

        public Shader shader { get; set; }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        private T Get<T>(string _name)
        {
            return m_properties.TryGetValue(_name, out object lValue) && lValue is T lT ? lT : default(T);
        }

        public bool HasProperty(string _name) { return m_properties.ContainsKey(_name); }
        public void SetFloat(string _name, float _value) { m_properties[_name] = _value; }
        public float GetFloat(string _name) { return Get<float>(_name); }
        public void SetInt(string _name, int _value) { m_properties[_name] = (float)_value; }
        public void SetColor(string _name, Color _value) { m_properties[_name] = _value; }
        public Color GetColor(string _name) { return Get<Color>(_name); }
        public void SetTexture(string _name, Texture _value) { m_properties[_name] = _value; }
        public Texture GetTexture(string _name) { return Get<Texture>(_name); }
        public void SetTextureOffset(string _name, Vector2 _value) { m_properties[_name + "_ST.offset"] = _value; }
        public Vector2 GetTextureOffset(string _name) { return Get<Vector2>(_name + "_ST.offset"); }
        public void SetTextureScale(string _name, Vector2 _value) { m_properties[_name + "_ST.scale"] = _value; }
        public Vector2 GetTextureScale(string _name) { return m_properties.ContainsKey(_name + "_ST.scale") ? Get<Vector2>(_name + "_ST.scale") : Vector2.one; }

        internal string Describe()
        {
            return string.Format("{0} ({1}) {{{2}}}", name, shader == null ? "no shader" : shader.name, string.Join(", ", m_properties.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + (p.Value is Texture lTexture ? (lTexture == null ? "null" : lTexture.Describe()) : p.Value is float lFloat ? lFloat.ToString("0.####", CultureInfo.InvariantCulture) : p.Value?.ToString() ?? "null"))));
        }
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[1];
        private bool m_instanced;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set { m_materials = new[] { value }; m_instanced = false; }
        }

        /// <summary>
        /// This renderer's own copy of its shared material, made on first use, as in Unity.
        /// </summary>
        public Material material
        {
            get
            {
                if (!m_instanced && sharedMaterial != null)
                {
                    m_materials = (Material[])m_materials.Clone();
                    m_materials[0] = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                    m_instanced = true;
                }
                return sharedMaterial;
            }
            set { m_materials = new[] { value }; m_instanced = true; }
        }

        internal override void Dump(StringBuilder _builder, string _indent)
        {
            _builder.AppendLine(_indent + (enabled ? "" : "disabled, ") + "sorting order " + sortingOrder);
            foreach (Material lMaterial in m_materials)
            {
                _builder.AppendLine(_indent + "material " + (lMaterial == null ? "none" : lMaterial.Describe()));
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public sealed class Camera : Behaviour
    {
        internal static Texture s_lastScreen;
        private Matrix4x4? m_projectionMatrix;
        private RenderTexture m_screen;

        public static Camera[] allCameras
        {
            get { return Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray(); }
        }

        public Color backgroundColor { get; set; } = new Color(49 / 255f, 77 / 255f, 121 / 255f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public int targetDisplay { get; set; }
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth { get { return targetTexture != null ? targetTexture.width : (int)(Screen.width * rect.width); } }
        public int pixelHeight { get { return targetTexture != null ? targetTexture.height : (int)(Screen.height * rect.height); } }
        public float aspect { get { return pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight; } }

        /// <summary>
        /// Perspective from fieldOfView and aspect until one is set.
        /// </summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_projectionMatrix.HasValue)
                {
                    return m_projectionMatrix.Value;
                }
                float lF = 1f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f), lN = nearClipPlane, lFar = farClipPlane;
                Matrix4x4 m = Matrix4x4.zero;
                m[0, 0] = lF / aspect;
                m[1, 1] = lF;
                m[2, 2] = -(lFar + lN) / (lFar - lN);
                m[2, 3] = -2f * lFar * lN / (lFar - lN);
                m[3, 2] = -1f;
                return m;
            }
            set { m_projectionMatrix = value; }
        }

        /// <summary>
        /// What the camera last output (its target texture, or its part of the screen).
        /// </summary>
        internal Texture Output { get; private set; }

        /// <summary>
        /// Clears the target to the background colour (nothing else is drawn) and runs the
        /// OnRenderImage chain of the camera's behaviours.
        /// </summary>
        public void Render()
        {
            RenderTexture lTarget = targetTexture;
            if (lTarget == null)
            {
                if (m_screen == null || m_screen.width != pixelWidth || m_screen.height != pixelHeight)
                {
                    m_screen = new RenderTexture(pixelWidth, pixelHeight, 24) { name = "screen" };
                }
                lTarget = m_screen;
            }
            MonoBehaviour[] lEffects = GetComponents<MonoBehaviour>().Where(b => b.enabled && Player.HasMessage(b, "OnRenderImage", 2)).ToArray();
            RenderTexture lSource = lEffects.Length == 0 ? lTarget : Temporary(0, lTarget);
            if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)
            {
                lSource.Fill(backgroundColor);
            }
            for (int i = 0; i < lEffects.Length; i++)
            {
                RenderTexture lDestination = i == lEffects.Length - 1 ? lTarget : Temporary(i + 1, lTarget);
                Player.Send(lEffects[i], "OnRenderImage", lSource, lDestination);
                lSource = lDestination;
            }
            Output = lTarget;
            if (targetTexture == null)
            {
                s_lastScreen = lTarget;
            }
        }

        private readonly List<RenderTexture> m_temporaries = new List<RenderTexture>();

        private RenderTexture Temporary(int _index, Texture _size)
        {
            while (m_temporaries.Count <= _index)
            {
                m_temporaries.Add(null);
            }
            if (m_temporaries[_index] == null || m_temporaries[_index].width != _size.width || m_temporaries[_index].height != _size.height)
            {
                m_temporaries[_index] = new RenderTexture(_size.width, _size.height, 24);
            }
            return m_temporaries[_index];
        }

        internal override void Dump(StringBuilder _builder, string _indent)
        {
            Matrix4x4 p = projectionMatrix;
            _builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}fov {1:0.##} rect {2} display {3} clear {4} background {5} culling mask {6}",
                _indent, fieldOfView, rect, targetDisplay, clearFlags, backgroundColor, cullingMask));
            _builder.AppendLine(_indent + "projection " + string.Join(" | ", Enumerable.Range(0, 4).Select(r => string.Join(" ",
                Enumerable.Range(0, 4).Select(c => p[r, c].ToString("0.####", CultureInfo.InvariantCulture))))));
            _builder.AppendLine(_indent + "output " + (Output == null ? (targetTexture == null ? "screen " : "") + "background " + backgroundColor : Output.Describe()));
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies the source's pixels over the destination; a material's placeholder shader
        /// passes its _MainTex through when there is no source.
        /// </summary>
        public static void Blit(Texture _source, RenderTexture _destination, Material _material)
        {
            Texture lSource = _source ?? _material?.GetTexture("_MainTex");
            if (_destination != null && lSource != null)
            {
                _destination.CopyScaled(lSource);
            }
        }

        public static void Blit(Texture _source, RenderTexture _destination)
        {
            Blit(_source, _destination, null);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbes
    }
}

namespace UnityEngine.StandIn
{
    public static partial class Player
    {
        /// <summary>
        /// Each frame every enabled camera that has a target texture or image effects renders.
        /// </summary>
        static partial void Render()
        {
            foreach (Camera lCamera in Camera.allCameras)
            {
                if (lCamera.targetTexture != null || lCamera.GetComponents<MonoBehaviour>().Any(b => b.enabled && HasMessage(b, "OnRenderImage", 2)))
                {
                    lCamera.Render();
                }
            }
        }
    }
}

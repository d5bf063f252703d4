// Plain stand-in of Unity's post-processing v1 package (UnityEngine.PostProcessing), whose effects
// a renderer draws: a behaviour holds a profile of models with an enabled flag and settings
// structs; nothing is drawn. Only the members src/ calls.
namespace UnityEngine.PostProcessing
{
    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }

    public class PostProcessingProfile : Object
    {
        /// <summary>
        /// Models made here hold all-zero settings; the package's own models start from their
        /// Settings.defaultSettings.
        /// </summary>
        public DepthOfFieldModel depthOfField = new DepthOfFieldModel();
        public BloomModel bloom = new BloomModel();
        public AmbientOcclusionModel ambientOcclusion = new AmbientOcclusionModel();
        public ScreenSpaceReflectionModel screenSpaceReflection = new ScreenSpaceReflectionModel();
    }

    public abstract class PostProcessingModel
    {
        public bool enabled { get; set; }
    }

    public class DepthOfFieldModel : PostProcessingModel
    {
        public enum KernelSize
        {
            Small,
            Medium,
            Large,
            VeryLarge
        }

        public struct Settings
        {
            public float focusDistance;
            public float aperture;
            public float focalLength;
            public bool useCameraFov;
            public KernelSize kernelSize;
        }

        public Settings settings { get; set; }
    }

    public class BloomModel : PostProcessingModel
    {
        public struct BloomSettings
        {
            public float intensity;
            public float threshold;
            public float softKnee;
            public float radius;
            public bool antiFlicker;
        }

        public struct Settings
        {
            public BloomSettings bloom;
        }

        public Settings settings { get; set; }
    }

    public class AmbientOcclusionModel : PostProcessingModel
    {
        public enum SampleCount
        {
            Lowest = 3,
            Low = 6,
            Medium = 10,
            High = 16
        }

        public struct Settings
        {
            public float intensity;
            public float radius;
            public SampleCount sampleCount;
            public bool downsampling;
            public bool forceForwardCompatibility;
            public bool ambientOnly;
            public bool highPrecision;
        }

        public Settings settings { get; set; }
    }

    public class ScreenSpaceReflectionModel : PostProcessingModel
    {
        public enum SSRResolution
        {
            High = 0,
            Low = 2
        }

        public enum SSRReflectionBlendType
        {
            PhysicallyBased,
            Additive
        }

        public struct ReflectionSettings
        {
            public SSRReflectionBlendType blendType;
            public SSRResolution reflectionQuality;
            public float maxDistance;
            public int iterationCount;
            public int stepSize;
            public float widthModifier;
            public float reflectionBlur;
            public bool reflectBackfaces;
        }

        public struct IntensitySettings
        {
            public float reflectionMultiplier;
            public float fadeDistance;
            public float fresnelFade;
            public float fresnelFadePower;
        }

        public struct ScreenEdgeMask
        {
            public float intensity;
        }

        public struct Settings
        {
            public ReflectionSettings reflection;
            public IntensitySettings intensity;
            public ScreenEdgeMask screenEdgeMask;
        }

        public Settings settings { get; set; }
    }
}

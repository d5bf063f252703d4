/*
 * Property attributes that only store their constructor argument as metadata on serialized fields.
 * TrackballGroupAttribute carries no data.
 */
namespace UnityEngine.PostProcessing {
    public sealed class GetSetAttribute : PropertyAttribute {
        public readonly string name;
        /// <summary>
        /// Unlike the readonly fields, dirty stays writable after construction.
        /// </summary>
        public bool dirty;

        public GetSetAttribute(string name) {
            this.name = name;
        }
    }

    public sealed class MinAttribute : PropertyAttribute {
        public readonly float min;

        public MinAttribute(float min) {
            this.min = min;
        }
    }

    public sealed class TrackballAttribute : PropertyAttribute {
        public readonly string method;

        public TrackballAttribute(string method) {
            this.method = method;
        }
    }

    public sealed class TrackballGroupAttribute : PropertyAttribute { }
}

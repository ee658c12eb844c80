// Stand-in for Unity's UnityEngine.Rendering volume framework: a Volume holds a profile, the profile its
// components, and each component its parameters (value plus override flag) as public fields.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        /// <summary>
        /// profileRef is a plain settable property here that returns whatever was set, while in
        /// Unity it is read-only and gives the instantiated profile if one exists, otherwise the
        /// shared profile.
        /// </summary>
        public VolumeProfile profileRef { get; set; }
        public float weight { get; set; } = 1f;
    }

    public sealed class VolumeProfile : Object
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
    }

    public class VolumeComponent : Object
    {
        public bool active = true;
    }

    public abstract class VolumeParameter<T>
    {
        T _value;

        protected VolumeParameter(T value, bool overrideState)
        {
            _value = value;
            this.overrideState = overrideState;
        }

        public bool overrideState { get; set; }

        public virtual T value
        {
            get => _value;
            set => _value = value;
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value
        {
            get => base.value;
            set => base.value = Mathf.Clamp(value, min, max);
        }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min;

        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }

        public override float value
        {
            get => base.value;
            set => base.value = Mathf.Max(value, min);
        }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }
}

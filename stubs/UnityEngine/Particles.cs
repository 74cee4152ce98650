// Stand-in for UnityEngine (engine): ParticleSystem with module structs that store their settings, and its renderer; nothing is simulated or drawn.
namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color = 0, TwoColors = 2 }

    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal bool _loop = true, _playOnAwake = true, _emissionEnabled = true;
        internal int _maxParticles = 1000;
        internal MinMaxCurve _startSpeed = 5f, _startSize = 1f;
        internal MinMaxGradient _startColor = Color.white;
        internal ParticleSystemSimulationSpace _simulationSpace;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        /// <summary>
        /// Play does nothing in this stub, unlike Unity, which starts the particle simulation.
        /// </summary>
        public void Play() { }

        /// <summary>
        /// Stop does nothing here, and callers must pass both arguments, while Unity halts emission
        /// and gives both parameters default values.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }

        /// <summary>
        /// Emit creates no particles in this stub, unlike Unity, which emits count particles with
        /// the given overrides.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) { }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
        }

        public struct MinMaxCurve
        {
            public float constantMax { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve { constantMax = constant };
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; private set; }
            public Color colorMin { get; private set; }
            public Color colorMax { get; private set; }
            public Color color => colorMax;

            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { mode = ParticleSystemGradientMode.Color, colorMax = color };
        }

        // Each module is a view on its particle system: setting a property writes straight into it.
        public struct MainModule
        {
            readonly ParticleSystem _ps;

            internal MainModule(ParticleSystem ps) => _ps = ps;

            public bool loop { get => _ps._loop; set => _ps._loop = value; }
            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
            public MinMaxCurve startSpeed { get => _ps._startSpeed; set => _ps._startSpeed = value; }
            public MinMaxCurve startSize { get => _ps._startSize; set => _ps._startSize = value; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps._simulationSpace; set => _ps._simulationSpace = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = value; }

            // For a constant size the multiplier is the constant itself.
            public float startSizeMultiplier
            {
                get => _ps._startSize.constantMax;
                set => _ps._startSize = value;
            }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _ps;

            internal EmissionModule(ParticleSystem ps) => _ps = ps;

            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }
}

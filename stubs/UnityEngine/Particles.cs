// Stand-in for Unity's particle systems as plain state: playing and emitting flags, and the main,
// emission and shape modules whose settings write through to their system.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }

    public sealed class ParticleSystem : Component
    {
        private bool _playing = true, _emitting = true;

        private bool _loop = true, _playOnAwake = true;
        private ParticleSystemSimulationSpace _simulationSpace;
        private MinMaxCurve _startLifetime = 5f, _startSpeed = 5f, _startSize = 1f, _gravityModifier = 0f;
        private int _maxParticles = 1000;
        private ParticleSystemScalingMode _scalingMode = ParticleSystemScalingMode.Local;
        private bool _emissionEnabled = true;
        private MinMaxCurve _rateOverTime = 10f, _rateOverDistance = 0f;
        private bool _shapeEnabled = true;
        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        private float _radius = 1f;

        public bool isEmitting => _playing && _emitting;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        // A copy plays on creation when it plays on awake.
        internal override void ResetCopy() { base.ResetCopy(); _playing = _emitting = _playOnAwake; }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps._playing = ps._emitting = true;
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            // Particles already out keep living until they fade, unless cleared.
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps._emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps._playing = false;
            }
        }

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            /// <summary>
            /// constant is a separate field, set to max by the two-value constructor but not kept
            /// in step afterwards; in Unity constant and constantMax are one stored value, so
            /// setting either changes both.
            /// </summary>
            public float constant, constantMin, constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; this.constant = constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constant = max; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public bool loop { get => _ps._loop; set => _ps._loop = value; }
            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps._simulationSpace; set => _ps._simulationSpace = value; }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps._startSpeed; set => _ps._startSpeed = value; }
            public MinMaxCurve startSize { get => _ps._startSize; set => _ps._startSize = value; }
            public MinMaxCurve gravityModifier { get => _ps._gravityModifier; set => _ps._gravityModifier = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = value; }
            public ParticleSystemScalingMode scalingMode { get => _ps._scalingMode; set => _ps._scalingMode = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _ps._rateOverTime; set => _ps._rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => _ps._rateOverDistance; set => _ps._rateOverDistance = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._shapeEnabled; set => _ps._shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => _ps._shapeType; set => _ps._shapeType = value; }
            public float radius { get => _ps._radius; set => _ps._radius = value; }
        }
    }
}

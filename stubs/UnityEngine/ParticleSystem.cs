// Stand-in for the game engine (UnityEngine): a particle system as its settings, with the modules as
// views that write through to it. No particles are simulated. Written from what the mods and the
// stand-in games call; not the engine.
namespace UnityEngine
{
    /// <summary>
    /// Settings live in plain fields of the system rather than the engine's native data, and the
    /// enums below hold only some of the engine's members.
    /// </summary>
    public enum ParticleSystemCurveMode
    {
        Constant,
        Curve,
        TwoCurves,
        TwoConstants,
    }

    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors,
        TwoGradients,
        RandomColor,
    }

    /// <summary>
    /// Only five of Unity's shape types are here, so each member but Sphere has a different number
    /// than in the engine.
    /// </summary>
    public enum ParticleSystemShapeType
    {
        Sphere,
        Cone,
        Mesh,
        MeshRenderer,
        SkinnedMeshRenderer,
    }

    /// <summary>
    /// Unity also has a Custom space, which this enum lacks.
    /// </summary>
    public enum ParticleSystemSimulationSpace
    {
        Local,
        World,
    }

    public enum ParticleSystemNoiseQuality
    {
        Low,
        Medium,
        High,
    }

    /// <summary>
    /// Unity also has HorizontalBillboard and VerticalBillboard ahead of Mesh, plus None, so Mesh
    /// is numbered differently here.
    /// </summary>
    public enum ParticleSystemRenderMode
    {
        Billboard,
        Stretch,
        Mesh,
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial;
        public ParticleSystemRenderMode renderMode;
    }

    public class ParticleSystem : Component
    {
        private MinMaxGradient startColor = new MinMaxGradient(Color.white);
        private MinMaxCurve startSpeed = 5f;
        private MinMaxCurve startLifetime = 5f;
        private MinMaxCurve startSize = 1f;
        private int maxParticles = 1000;
        private ParticleSystemSimulationSpace simulationSpace;
        private MinMaxCurve rateOverTime = 10f;
        private MinMaxCurve rateOverDistance = 0f;
        private Burst[] bursts = new Burst[0];
        private bool shapeEnabled = true;
        private ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        private Mesh shapeMesh;
        private MeshRenderer shapeMeshRenderer;
        private float shapeRadius = 1f;
        private bool noiseEnabled;
        private MinMaxCurve noiseStrength = 1f;
        private float noiseFrequency = 0.5f;
        private MinMaxCurve noiseScrollSpeed = 0f;
        private bool noiseDamping = true;
        private ParticleSystemNoiseQuality noiseQuality = ParticleSystemNoiseQuality.High;
        private bool colorOverLifetimeEnabled;
        private MinMaxGradient colorOverLifetimeColor = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem ps;

            internal MainModule(ParticleSystem ps) => this.ps = ps;

            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public float startSizeMultiplier { get => ps.startSize.Multiplier; set => ps.startSize = ps.startSize.WithMultiplier(value); }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;

            internal EmissionModule(ParticleSystem ps) => this.ps = ps;

            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => ps.rateOverTime.Multiplier; set => ps.rateOverTime = ps.rateOverTime.WithMultiplier(value); }
            public float rateOverDistanceMultiplier { get => ps.rateOverDistance.Multiplier; set => ps.rateOverDistance = ps.rateOverDistance.WithMultiplier(value); }
            public int burstCount => ps.bursts.Length;
            public Burst GetBurst(int index) => ps.bursts[index];
            public void SetBurst(int index, Burst burst) => ps.bursts[index] = burst;
            public void SetBursts(Burst[] bursts) => ps.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem ps;

            internal ShapeModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.shapeEnabled; set => ps.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public Mesh mesh { get => ps.shapeMesh; set => ps.shapeMesh = value; }
            public MeshRenderer meshRenderer { get => ps.shapeMeshRenderer; set => ps.shapeMeshRenderer = value; }
            public float radius { get => ps.shapeRadius; set => ps.shapeRadius = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem ps;

            internal NoiseModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.noiseEnabled; set => ps.noiseEnabled = value; }
            public MinMaxCurve strength { get => ps.noiseStrength; set => ps.noiseStrength = value; }
            public float frequency { get => ps.noiseFrequency; set => ps.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => ps.noiseScrollSpeed; set => ps.noiseScrollSpeed = value; }
            public bool damping { get => ps.noiseDamping; set => ps.noiseDamping = value; }
            public ParticleSystemNoiseQuality quality { get => ps.noiseQuality; set => ps.noiseQuality = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps;

            internal ColorOverLifetimeModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.colorOverLifetimeEnabled; set => ps.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => ps.colorOverLifetimeColor; set => ps.colorOverLifetimeColor = value; }
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public float probability;

            /// <summary>
            /// This Burst has no cycleCount or repeatInterval, which Unity's carries; like Unity's,
            /// the constructor sets probability to 1.
            /// </summary>
            public Burst(float time, short count)
            {
                this.time = time;
                this.count = count;
                probability = 1f;
            }
        }

        /// <summary>A constant, a pair of constants, or a curve of which only its multiplier is kept.</summary>
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin;
            public float constantMax;
            public float curveMultiplier;

            public MinMaxCurve(float constant) : this(constant, constant)
            {
                mode = ParticleSystemCurveMode.Constant;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
            }

            public float constant { get => constantMax; set => constantMin = constantMax = value; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>The single number the multiplier properties of the modules read and write.</summary>
            internal float Multiplier => mode == ParticleSystemCurveMode.Constant || mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier;

            internal MinMaxCurve WithMultiplier(float value)
            {
                MinMaxCurve result = this;
                if (mode == ParticleSystemCurveMode.Curve || mode == ParticleSystemCurveMode.TwoCurves)
                {
                    result.curveMultiplier = value;
                }
                else
                {
                    result.constantMin = constantMax == 0f ? value : constantMin * value / constantMax;
                    result.constantMax = value;
                }
                return result;
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin;
            public Color colorMax;
            public Gradient gradientMin;
            public Gradient gradientMax;

            public MinMaxGradient(Color color) : this(color, color)
            {
                mode = ParticleSystemGradientMode.Color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
                gradientMin = gradientMax = null;
            }

            public MinMaxGradient(Gradient gradient) : this(gradient, gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max)
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                colorMin = colorMax = default;
                gradientMin = min;
                gradientMax = max;
            }

            public Color color { get => colorMax; set => colorMin = colorMax = value; }

            public Gradient gradient { get => gradientMax; set => gradientMin = gradientMax = value; }
        }
    }
}

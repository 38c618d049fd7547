// Stand-in for UnityEngine.ParticleSystem and its modules: plain holders of the settings the mod writes; no particles are simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Enums and nested module classes keep settings as public fields with defaults; ParticleSystem
    /// itself tracks only a playing flag, which Play and Stop also pass to child systems, and a
    /// particle counter that Emit raises up to main.maxParticles and Clear sets to zero.
    /// </summary>
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 7, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemMeshShapeType { Vertex, Edge, Triangle }
    public enum ParticleSystemShapeMultiModeValue { Random, Loop, PingPong, BurstSpread }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemVertexStream { Position, Normal, Tangent, Color, UV, UV2, UV3, UV4, AnimBlend, AnimFrame, Center, VertexID, SizeX, SizeXY, SizeXYZ, Rotation, Rotation3D, RotationSpeed, RotationSpeed3D, Velocity, Speed, AgePercent, InvStartLifetime, StableRandomX, StableRandomXY, StableRandomXYZ, StableRandomXYZW, VaryingRandomX, VaryingRandomXY, VaryingRandomXYZ, VaryingRandomXYZW, Custom1X, Custom1XY, Custom1XYZ, Custom1XYZW, Custom2X, Custom2XY, Custom2XYZ, Custom2XYZW, NoiseSumX, NoiseSumXY, NoiseSumXYZ, NoiseImpulseX, NoiseImpulseXY, NoiseImpulseXYZ }

    public class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { this = default; this.constant = constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) { this = default; mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; constant = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { this = default; mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v);
            public float Evaluate(float t) => mode == ParticleSystemCurveMode.Curve && curve != null ? curve.Evaluate(t) * curveMultiplier : constant;
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) { this = default; this.color = colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) { this = default; mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; color = max; }
            public MinMaxGradient(Gradient gradient) { this = default; mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; color = gradient.Evaluate(0); }
            public MinMaxGradient(Gradient min, Gradient max) { this = default; mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
            public Color Evaluate(float t) => mode == ParticleSystemGradientMode.Gradient && gradient != null ? gradient.Evaluate(t) : color;
        }

        [Serializable]
        public struct Burst { public float time; public MinMaxCurve count; public Burst(float time, float count) { this.time = time; this.count = count; } }

        [Serializable]
        public class MainModule
        {
            public bool loop = true, playOnAwake = true, prewarm;
            public float duration = 5f;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, startDelay = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public float simulationSpeed = 1f;
            public int maxParticles = 1000;
            public Transform customSimulationSpace;
            public ParticleSystemStopBehavior stopAction;
            /// <summary>
            /// These multiplier properties read and write only the constant field, whatever the
            /// mode, whereas Unity's apply as the curve's multiplier when the mode is Curve.
            /// </summary>
            public float startLifetimeMultiplier { get => startLifetime.constant; set => startLifetime.constant = value; }
            public float startSpeedMultiplier { get => startSpeed.constant; set => startSpeed.constant = value; }
            public float startSizeMultiplier { get => startSize.constant; set => startSize.constant = value; }
            public float gravityModifierMultiplier { get => gravityModifier.constant; set => gravityModifier.constant = value; }
        }
        [Serializable]
        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public Burst[] bursts = Array.Empty<Burst>();
            public float rateOverTimeMultiplier { get => rateOverTime.constant; set => rateOverTime.constant = value; }
            public float rateOverDistanceMultiplier { get => rateOverDistance.constant; set => rateOverDistance.constant = value; }
            public int burstCount => bursts.Length;
            public void SetBursts(Burst[] b) => bursts = (Burst[])b.Clone();
            public void SetBurst(int i, Burst b) => bursts[i] = b;
            public Burst GetBurst(int i) => bursts[i];
        }
        [Serializable]
        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f, arc = 360f, radiusThickness = 1f, length = 5f, normalOffset, randomDirectionAmount, sphericalDirectionAmount;
            public Vector3 position, rotation, scale = Vector3.one;
            public Mesh mesh;
            public MeshRenderer meshRenderer;
            public SkinnedMeshRenderer skinnedMeshRenderer;
            public ParticleSystemMeshShapeType meshShapeType;
            public ParticleSystemShapeMultiModeValue arcMode, meshSpawnMode;
            public float meshSpawnSpeed = 1f, meshSpawnSpread;
            public bool alignToDirection, useMeshColors = true;
        }
        [Serializable] public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        [Serializable] public class ColorBySpeedModule { public bool enabled; public MinMaxGradient color = Color.white; }
        [Serializable] public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1f; public float sizeMultiplier = 1f; public bool separateAxes; }
        [Serializable] public class RotationOverLifetimeModule { public bool enabled; public MinMaxCurve z = 0f; public float zMultiplier; }
        [Serializable]
        public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve x = 0f, y = 0f, z = 0f, orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f, radial = 0f, speedModifier = 1f;
            public ParticleSystemSimulationSpace space;
            public float xMultiplier { get => x.constant; set => x.constant = value; }
            public float yMultiplier { get => y.constant; set => y.constant = value; }
            public float zMultiplier { get => z.constant; set => z.constant = value; }
        }
        [Serializable] public class LimitVelocityOverLifetimeModule { public bool enabled; public MinMaxCurve limit = 1f; public float dampen; }
        [Serializable] public class ForceOverLifetimeModule { public bool enabled; public MinMaxCurve x = 0f, y = 0f, z = 0f; public ParticleSystemSimulationSpace space; }
        [Serializable] public class InheritVelocityModule { public bool enabled; public MinMaxCurve curve = 0f; }
        [Serializable] public class ExternalForcesModule { public bool enabled; public float multiplier = 1f; }
        [Serializable]
        public class NoiseModule
        {
            public bool enabled;
            public MinMaxCurve strength = 1f, scrollSpeed = 0f;
            public float frequency = 0.5f;
            public int octaveCount = 1;
            public float strengthMultiplier { get => strength.constant; set => strength.constant = value; }
        }
        [Serializable] public class TrailModule { public bool enabled; public MinMaxCurve lifetime = 1f, widthOverTrail = 1f; public float ratio = 1f; public bool dieWithParticles = true, inheritParticleColor = true; public MinMaxGradient colorOverLifetime = Color.white; }
        [Serializable] public class LightsModule { public bool enabled; public Light light; public float ratio; }
        [Serializable] public class TextureSheetAnimationModule { public bool enabled; public int numTilesX = 1, numTilesY = 1; }
        [Serializable] public class CollisionModule { public bool enabled; }
        /// <summary>
        /// Fixed at zero in this stub, unlike Unity, which reports how many sub-emitters are
        /// configured.
        /// </summary>
        [Serializable] public class SubEmittersModule { public bool enabled; public int subEmittersCount => 0; }
        [Serializable]
        public class CustomDataModule
        {
            public bool enabled;
            public ParticleSystemCustomDataMode mode1, mode2;
            public MinMaxGradient color1 = Color.white, color2 = Color.white;
            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) { if (stream == ParticleSystemCustomData.Custom1) mode1 = mode; else mode2 = mode; }
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => stream == ParticleSystemCustomData.Custom1 ? mode1 : mode2;
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient c) { if (stream == ParticleSystemCustomData.Custom1) color1 = c; else color2 = c; }
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => stream == ParticleSystemCustomData.Custom1 ? color1 : color2;
            /// <summary>
            /// Both vector setters are empty in this stub and store nothing, unlike Unity, which
            /// keeps the component count and curves for the custom data stream.
            /// </summary>
            public void SetVectorComponentCount(ParticleSystemCustomData stream, int count) { }
            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve) { }
        }

        public MainModule main = new MainModule();
        public EmissionModule emission = new EmissionModule();
        public ShapeModule shape = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime = new ColorOverLifetimeModule();
        public ColorBySpeedModule colorBySpeed = new ColorBySpeedModule();
        public SizeOverLifetimeModule sizeOverLifetime = new SizeOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime = new RotationOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime = new VelocityOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime = new LimitVelocityOverLifetimeModule();
        public ForceOverLifetimeModule forceOverLifetime = new ForceOverLifetimeModule();
        public InheritVelocityModule inheritVelocity = new InheritVelocityModule();
        public ExternalForcesModule externalForces = new ExternalForcesModule();
        public NoiseModule noise = new NoiseModule();
        public TrailModule trails = new TrailModule();
        public LightsModule lights = new LightsModule();
        public TextureSheetAnimationModule textureSheetAnimation = new TextureSheetAnimationModule();
        public CollisionModule collision = new CollisionModule();
        public SubEmittersModule subEmitters = new SubEmittersModule();
        public CustomDataModule customData = new CustomDataModule();

        private bool _playing;
        private int _count;
        public bool isPlaying => _playing;
        public bool isEmitting => _playing && emission.enabled;
        public bool isStopped => !_playing;
        public int particleCount => _count;
        public void Play() => Play(true);
        public void Play(bool withChildren) { _playing = true; if (withChildren) foreach (var c in Children()) c._playing = true; }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren) { _playing = false; if (withChildren) foreach (var c in Children()) c._playing = false; }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { Stop(withChildren); if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear(withChildren); }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { _count = 0; if (withChildren) foreach (var c in Children()) c._count = 0; }
        /// <summary>
        /// Emit only raises the counter, capped at maxParticles, unlike Unity, which creates
        /// particles; since nothing ages here, the count drops only through Clear or a Stop with
        /// StopEmittingAndClear.
        /// </summary>
        public void Emit(int count) => _count = Math.Min(main.maxParticles, _count + count);
        /// <summary>
        /// Empty in this stub, unlike Unity, where Simulate advances the system by t seconds.
        /// </summary>
        public void Simulate(float t) { }
        private IEnumerable<ParticleSystem> Children() => GetComponentsInChildren<ParticleSystem>(true);
        private void Awake() { if (main.playOnAwake) _playing = true; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public ParticleSystemRenderSpace alignment;
        public Material trailMaterial;
        public Mesh mesh;
        public float sortingFudge, minParticleSize, maxParticleSize = 0.5f, lengthScale = 2f, velocityScale, cameraVelocityScale;
        public List<ParticleSystemVertexStream> _streams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };
        public int activeVertexStreamsCount => _streams.Count;
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) => _streams = new List<ParticleSystemVertexStream>(streams);
        public void GetActiveVertexStreams(List<ParticleSystemVertexStream> streams) { streams.Clear(); streams.AddRange(_streams); }
    }

    /// <summary>
    /// Has no members in this stub, unlike Unity's force field component, which exposes shape and
    /// force settings.
    /// </summary>
    public class ParticleSystemForceField : Behaviour { }
}

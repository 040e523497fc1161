// Stand-in for Unity's ParticleSystem (modules, emission, a plain world-space simulation with gravity and world collision) and its renderer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemScalingMode { Local }
    public enum ParticleSystemShapeType { Sphere, Cone }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionQuality { High }

    public struct ParticleCollisionEvent
    {
        public Vector3 intersection { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float lengthScale = 2f, velocityScale;
    }

    // Particles live in world space whatever simulationSpace says; noise, size over lifetime, start size and
    // rotation are kept but not simulated.
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve? curve;
            public float constant => constantMin;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            /// <summary>
            /// A curve-based value keeps its curve and multiplier, but Evaluate and constant read
            /// only the two constants, which are 0 here, so such a setting acts as 0; Unity
            /// evaluates the curve and scales it by the multiplier.
            /// </summary>
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
            // The value a new particle takes: a random pick between the two constants.
            internal float Evaluate() => Random.Range(constantMin, constantMax);
        }

        public struct Burst
        {
            internal float time;
            internal short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public struct EmitParams
        {
            internal Vector3? position_, velocity_;
            internal float? startLifetime_, startSize_;
            public Vector3 position { get => position_ ?? default; set => position_ = value; }
            public Vector3 velocity { get => velocity_ ?? default; set => velocity_ = value; }
            public float startLifetime { get => startLifetime_ ?? 0f; set => startLifetime_ = value; }
            public float startSize { get => startSize_ ?? 0f; set => startSize_ = value; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) => this.s = s;
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => s.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
            public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
            public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => s.noiseScrollSpeed; set => s.noiseScrollSpeed = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.collisionEnabled; set => s.collisionEnabled = value; }
            public ParticleSystemCollisionType type { get => s.collisionType; set => s.collisionType = value; }
            public ParticleSystemCollisionQuality quality { get => s.quality; set => s.quality = value; }
            public LayerMask collidesWith { get => s.collidesWith; set => s.collidesWith = value; }
            public bool enableDynamicColliders { get => s.enableDynamicColliders; set => s.enableDynamicColliders = value; }
            public float radiusScale { get => s.radiusScale; set => s.radiusScale = value; }
            public MinMaxCurve lifetimeLoss { get => s.lifetimeLoss; set => s.lifetimeLoss = value; }
            public bool sendCollisionMessages { get => s.sendCollisionMessages; set => s.sendCollisionMessages = value; }
        }

        private sealed class Particle { public Vector3 position, velocity; public float age, lifetime; }

        // Settings, with Unity's defaults for a new system (the modules write through to these).
        private float duration = 5f;
        private bool loop = true, playOnAwake = true;
        private MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation, gravityModifier;
        private int maxParticles = 1000;
        private ParticleSystemSimulationSpace simulationSpace;
        private ParticleSystemScalingMode scalingMode;
        private bool emissionEnabled = true;
        private MinMaxCurve rateOverTime = 10f;
        private Burst[] bursts = Array.Empty<Burst>();
        private bool shapeEnabled = true;
        private ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        private float angle = 25f, radius = 1f, radiusThickness = 1f;
        private bool noiseEnabled;
        private MinMaxCurve noiseStrength = 1f, noiseScrollSpeed;
        private float noiseFrequency = 0.5f;
        private bool sizeEnabled;
        private MinMaxCurve size = 1f;
        private bool collisionEnabled, enableDynamicColliders = true, sendCollisionMessages;
        private ParticleSystemCollisionType collisionType;
        private ParticleSystemCollisionQuality quality;
        private LayerMask collidesWith = -1;
        private float radiusScale = 1f;
        private MinMaxCurve lifetimeLoss;
        private ParticleSystemRenderer? particleRenderer;

        // Runtime state; a copy starts fresh (OnCopied).
        private List<Particle> particles = new();
        private List<(GameObject other, ParticleCollisionEvent hit)> collisions = new();
        private bool emitting, autoPlayChecked;
        private float playTime, rateCarry;

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public NoiseModule noise => new(this);
        public SizeOverLifetimeModule sizeOverLifetime => new(this);
        public CollisionModule collision => new(this);

        public bool isEmitting => emitting;
        public bool isPlaying => emitting || particles.Count > 0;
        public int particleCount => particles.Count;

        // Like Unity, a ParticleSystem brings its renderer along (a copy already has its own).
        internal override void OnAdded()
        {
            if (particleRenderer is null) particleRenderer = gameObject.AddComponent<ParticleSystemRenderer>();
        }

        protected internal override void OnCopied(Object source)
        {
            particles = new();
            collisions = new();
            emitting = autoPlayChecked = false;
            playTime = rateCarry = 0f;
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (var s in Systems(withChildren))
            {
                s.autoPlayChecked = true;
                if (s.emitting) continue;
                s.emitting = true;
                s.playTime = s.rateCarry = 0f;
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var s in Systems(withChildren))
            {
                s.autoPlayChecked = true;
                s.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.particles.Clear();
            }
        }

        public void Emit(EmitParams emitParams, int count) => Spawn(count, emitParams);

        public int GetCollisionEvents(GameObject go, List<ParticleCollisionEvent> collisionEvents)
        {
            collisionEvents.Clear();
            foreach (var (other, hit) in collisions) if (other == go) collisionEvents.Add(hit);
            return collisionEvents.Count;
        }

        private void Spawn(int count, EmitParams e = default)
        {
            for (int i = 0; i < count && particles.Count < maxParticles; i++)
            {
                Vector3 offset = Vector3.zero, direction = Vector3.forward;
                if (shapeEnabled && shapeType == ParticleSystemShapeType.Sphere)
                {
                    direction = Random.onUnitSphere;
                    offset = direction * (radius * Random.Range(1f - radiusThickness, 1f));
                }
                else if (shapeEnabled)
                {
                    // A point on the cone's base disc (local XY), heading out along +Z, spread by the cone angle.
                    float turn = Random.Range(0f, 2f * Mathf.PI), r = MathF.Sqrt(Random.Range(1f - radiusThickness, 1f));
                    var disc = new Vector3(Mathf.Cos(turn) * r, Mathf.Sin(turn) * r, 0f);
                    offset = disc * radius;
                    direction = (Vector3.forward + disc * MathF.Tan(angle * Mathf.Deg2Rad)).normalized;
                }
                var rotation = transform.rotation;
                particles.Add(new Particle
                {
                    position = e.position_ ?? transform.position + rotation * offset,
                    velocity = e.velocity_ ?? rotation * direction * startSpeed.Evaluate(),
                    lifetime = e.startLifetime_ ?? startLifetime.Evaluate(),
                });
            }
        }

        private void Bursts(float from, float to)
        {
            if (emissionEnabled) foreach (var b in bursts) if (b.time >= from && b.time < to) Spawn(b.count);
        }

        // One simulation step per frame: age, gravity, motion and world collision of live particles, then emission.
        internal override void EngineFrame()
        {
            if (!autoPlayChecked) { autoPlayChecked = true; if (playOnAwake) Play(false); }
            float dt = Time.deltaTime;
            // Gravity here is a fixed 9.81 down the world y axis times the modifier, whereas Unity
            // scales Physics.gravity by the modifier.
            var fall = new Vector3(0f, -9.81f * gravityModifier.constant * dt, 0f);
            bool collide = collisionEnabled && collisionType == ParticleSystemCollisionType.World;
            collisions.Clear();
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                p.age += dt;
                if (p.age >= p.lifetime) { particles.RemoveAt(i); continue; }
                p.velocity += fall;
                var from = p.position;
                p.position += p.velocity * dt;
                // Each particle is swept as a point along its step, so radiusScale, quality and
                // enableDynamicColliders change nothing here; Unity gives particles a collision
                // radius from their size and radiusScale.
                if (!collide || !Physics.Linecast(from, p.position, out var hit, collidesWith, QueryTriggerInteraction.Ignore)) continue;
                if (sendCollisionMessages)
                    collisions.Add((hit.collider.gameObject, new ParticleCollisionEvent { intersection = hit.point, normal = hit.normal }));
                float loss = lifetimeLoss.constant;
                if (loss >= 1f) { particles.RemoveAt(i); continue; }
                // The loss here is a share of the already shortened lifetime, while Unity takes it
                // as a share of the start lifetime: with lifetime 4 and loss 0.5, hits here give
                // 2, then 1, where Unity's second hit would end the particle.
                p.lifetime -= loss * p.lifetime;
                p.position = hit.point;
                // A hit particle stops dead at the hit point; Unity bounces it according to the
                // module's bounce and dampen settings, which this stub does not have.
                p.velocity = Vector3.zero;
            }
            if (emitting)
            {
                float from = playTime, to = playTime + dt;
                bool cycleEnds = to >= duration;
                Bursts(from, cycleEnds ? duration : to);
                if (cycleEnds && loop) { to -= duration; Bursts(0f, to); }
                else if (cycleEnds) emitting = false;
                playTime = to;
                if (emissionEnabled)
                {
                    rateCarry += rateOverTime.constant * dt;
                    int count = (int)rateCarry;
                    rateCarry -= count;
                    Spawn(count);
                }
            }
            // Scripts on the system's own object get OnParticleCollision once per collided object;
            // Unity also calls it on scripts of the collided object, passing the system's
            // GameObject.
            foreach (var other in collisions.Select(c => c.other).Distinct().ToArray())
                gameObject.SendMessageToScripts("OnParticleCollision", other);
        }
    }
}

/*
 * Stand-in for the game's physics: its modified build of Unity.Physics (a world of box colliders,
 * ray casts handed nearest first to a collector, hits that carry the game's PhysHandle), the
 * game's physics engine, layers and hit info (Bouncyrock.Physics) and the placeables with their
 * selection bounds and shader state (DataModel). The host builds the board's colliders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bouncyrock.Physics;
using DataModel;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Physics
{
    /// <summary>
    /// This interface is empty in this stub. In Unity Physics it declares members that every query
    /// result carries, such as Fraction, RigidBodyIndex and ColliderKey.
    /// </summary>
    public interface IQueryResult
    {
    }

    public interface ICollector<T> where T : struct, IQueryResult
    {
        bool EarlyOutOnFirstHit { get; }
        float MaxFraction { get; }
        int NumHits { get; }
        bool AddHit(T hit);
    }

    /// <summary>
    /// Only CollidesWith exists here, and CastRay tests it against the body's single layer bit.
    /// Unity Physics also has BelongsTo and GroupIndex, and it lets two filters meet only when each
    /// one's CollidesWith shares a bit with the other's BelongsTo.
    /// </summary>
    public struct CollisionFilter
    {
        public uint CollidesWith;
    }

    /// <summary>
    /// This struct holds no data in this stub. In Unity Physics the key wraps a uint value that
    /// picks out a child collider inside a compound or mesh collider.
    /// </summary>
    public struct ColliderKey
    {
    }

    public struct RaycastInput
    {
        public float3 Start { get; set; }
        public float3 End { get; set; }
        public CollisionFilter Filter { get; set; }
    }

    public struct RaycastHit : IQueryResult
    {
        public float Fraction;
        public float3 Position;
        public float3 SurfaceNormal;
        public int RigidBodyIndex;
        public ColliderKey ColliderKey;
        public PhysHandle PhysHandle;
    }

    public struct PhysicsWorld
    {
        private List<Body> _bodies;

        public bool IsCreated => _bodies is not null;

        internal static PhysicsWorld Create() => new PhysicsWorld { _bodies = new List<Body>() };

        /// <summary>Stand-in's own: adds a box collider (not a placeable) on one of the game's layers.</summary>
        public void AddBox(Bounds bounds, string layerName) => _bodies.Add(new Body(bounds, layerName, null));

        /// <summary>Stand-in's own: adds a placeable's box collider with its selection bounds and shader state.</summary>
        public PlaceableRef AddPlaceable(Bounds bounds, string layerName, ShaderState state)
        {
            var placeable = new PlaceableRef(bounds, state);
            _bodies.Add(new Body(bounds, layerName, placeable));
            return placeable;
        }

        /// <summary>Hands the hits of the filter's layers to the collector, nearest first, within its MaxFraction.</summary>
        public bool CastRay<T>(RaycastInput input, ref T collector) where T : struct, ICollector<RaycastHit>
        {
            var hits = new List<RaycastHit>();
            for (int i = 0; i < _bodies.Count; i++)
            {
                if ((input.Filter.CollidesWith & _bodies[i].Layer) != 0 && _bodies[i].Intersect(input.Start, input.End, out float t, out float3 normal))
                {
                    hits.Add(new RaycastHit
                    {
                        Fraction = t,
                        Position = input.Start + (input.End - input.Start) * t,
                        SurfaceNormal = normal,
                        RigidBodyIndex = i,
                        PhysHandle = new PhysHandle(_bodies[i]),
                    });
                }
            }

            // Hits are sorted nearest first before they reach the collector. Unity Physics walks
            // its bounding volume tree instead and hands hits to the collector in no set order.
            foreach (RaycastHit hit in hits.OrderBy(h => h.Fraction))
            {
                if (hit.Fraction > collector.MaxFraction)
                {
                    continue;
                }

                collector.AddHit(hit);
                if (collector.MaxFraction <= 0f || (collector.EarlyOutOnFirstHit && collector.NumHits > 0))
                {
                    break;
                }
            }

            return collector.NumHits > 0;
        }
    }

    internal sealed class Body
    {
        private readonly float3 _min;
        private readonly float3 _max;

        internal Body(Bounds bounds, string layerName, PlaceableRef? placeable)
        {
            _min = bounds.min;
            _max = bounds.max;
            Layer = BouncePhysicsLayers.Bit(layerName);
            Placeable = placeable;
        }

        internal uint Layer { get; }
        internal PlaceableRef? Placeable { get; }

        /// <summary>Where a segment from s to e enters the box (0..1) and the normal of the face it enters.</summary>
        internal bool Intersect(float3 s, float3 e, out float t, out float3 normal)
        {
            float[] o = { s.x, s.y, s.z };
            float[] d = { e.x - s.x, e.y - s.y, e.z - s.z };
            float[] lo = { _min.x, _min.y, _min.z };
            float[] hi = { _max.x, _max.y, _max.z };
            float enter = 0f, leave = 1f;
            int axis = -1;
            t = 0f;
            normal = float3.zero;
            for (int a = 0; a < 3; a++)
            {
                if (Math.Abs(d[a]) < 1e-9f)
                {
                    if (o[a] < lo[a] || o[a] > hi[a])
                    {
                        return false;
                    }

                    continue;
                }

                float t1 = (lo[a] - o[a]) / d[a];
                float t2 = (hi[a] - o[a]) / d[a];
                if (Math.Min(t1, t2) > enter)
                {
                    enter = Math.Min(t1, t2);
                    axis = a;
                }

                leave = Math.Min(leave, Math.Max(t1, t2));
                if (enter > leave)
                {
                    return false;
                }
            }

            if (axis < 0)
            {
                return false;
            }

            float[] n = new float[3];
            n[axis] = d[axis] > 0f ? -1f : 1f;
            t = enter;
            normal = new float3(n[0], n[1], n[2]);
            return true;
        }
    }
}

namespace Bouncyrock.Physics
{
    public static class BouncePhysicsLayers
    {
        private static readonly string[] Names = { "Tile", "TileHidden", "Props", "PropsHidden", "Board Mat" };

        public static Unity.Physics.CollisionFilter GetQueryFilterByLayerNames(params string[] layerNames) =>
            new Unity.Physics.CollisionFilter { CollidesWith = layerNames.Aggregate(0u, (mask, n) => mask | Bit(n)) };

        internal static uint Bit(string layerName)
        {
            int index = Array.IndexOf(Names, layerName);
            if (index < 0)
            {
                throw new ArgumentException("Unknown physics layer '" + layerName + "'.");
            }

            return 1u << index;
        }
    }

    public struct PhysHandle
    {
        internal readonly Unity.Physics.Body Body;

        internal PhysHandle(Unity.Physics.Body body)
        {
            Body = body;
        }

        public static bool operator ==(PhysHandle a, PhysHandle b) => ReferenceEquals(a.Body, b.Body);
        public static bool operator !=(PhysHandle a, PhysHandle b) => !ReferenceEquals(a.Body, b.Body);
        public override bool Equals(object other) => other is PhysHandle h && h == this;
        public override int GetHashCode() => Body?.GetHashCode() ?? 0;

        public bool TryGetTargetAsPlaceableRef(ref PlaceableRef placeableRef)
        {
            if (Body?.Placeable is not PlaceableRef placeable)
            {
                return false;
            }

            placeableRef = placeable;
            return true;
        }
    }

    public struct HitInfo
    {
        public float3 point;
        private readonly PhysHandle _handle;

        public HitInfo(float3 point, float distance, float3 normal, PhysHandle physHandle, int rigidBodyIndex, Unity.Physics.ColliderKey colliderKey)
        {
            this.point = point;
            _handle = physHandle;
        }

        public ShaderStateRef GetShaderState() =>
            _handle.Body?.Placeable is PlaceableRef placeable ? new ShaderStateRef(placeable.State) : default;
    }

    public sealed class PhysicsEngine
    {
        private static PhysicsEngine _default;
        private Unity.Physics.PhysicsWorld _world = Unity.Physics.PhysicsWorld.Create();

        public ref Unity.Physics.PhysicsWorld PhysicsWorld => ref _world;

        public static bool TryGetDefaultEngine(out PhysicsEngine engine)
        {
            engine = _default;
            return engine is not null;
        }

        /// <summary>Stand-in's own: the host makes the board's physics, or drops it with null.</summary>
        public static PhysicsEngine CreateDefault(bool create = true) => _default = create ? new PhysicsEngine() : null;

        /// <summary>The nearest hit along the direction within maxDistance.</summary>
        public bool Raycast(float3 origin, float3 direction, ref HitInfo hit, float maxDistance, Unity.Physics.CollisionFilter filter)
        {
            var closest = new Closest { MaxFraction = 1f };
            var input = new Unity.Physics.RaycastInput { Start = origin, End = origin + direction * maxDistance, Filter = filter };
            if (!_world.CastRay(input, ref closest))
            {
                return false;
            }

            hit = new HitInfo(closest.Hit.Position, closest.Hit.Fraction * maxDistance, closest.Hit.SurfaceNormal,
                closest.Hit.PhysHandle, closest.Hit.RigidBodyIndex, closest.Hit.ColliderKey);
            return true;
        }

        private struct Closest : Unity.Physics.ICollector<Unity.Physics.RaycastHit>
        {
            public Unity.Physics.RaycastHit Hit;
            public bool Found;

            public bool EarlyOutOnFirstHit => true;
            public float MaxFraction { get; set; }
            public int NumHits => Found ? 1 : 0;

            public bool AddHit(Unity.Physics.RaycastHit hit)
            {
                Hit = hit;
                Found = true;
                MaxFraction = hit.Fraction;
                return true;
            }
        }
    }
}

namespace DataModel
{
    public struct ShaderState
    {
        public bool DropDirectionIsIn { get; set; }
        public bool IsPlaceableHiddenByVolume { get; set; }
        public bool ExplicitlyHidden { get; set; }
    }

    public struct ShaderStateRef
    {
        internal ShaderStateRef(ShaderState state)
        {
            State = state;
            IsValid = true;
        }

        public bool IsValid { get; }
        public ShaderState State { get; }
    }

    public struct PlaceableRef
    {
        internal PlaceableRef(Bounds bounds, ShaderState state)
        {
            SelectionBounds = bounds;
            State = state;
        }

        public Bounds SelectionBounds { get; }
        internal ShaderState State { get; }
    }
}

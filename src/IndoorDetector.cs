/*
 * Casts physics rays to estimate whether the point the camera is looking at sits under cover, and
 * smooths the result into an indoor factor between 0 and 1. Update drives a time-sliced cycle.
 * Phase 0 snapshots the camera, hide-cube and cut-volume state, waits out a cooldown and resolves
 * a focus surface. The next three calls spread five upward roof probes around that surface, and
 * the last one turns their weighted coverage into a target. The pending fields carry the snapshot
 * between calls, so phases must run in order. Hits inside hide or cut volumes, or hidden by shader
 * state, count as hidden cover rather than visible geometry.
 */
using System;
using Bouncyrock.Physics;
using DataModel;
using Unity.Mathematics;
using Unity.Physics;
using UnityEngine;
using RaycastHit = Unity.Physics.RaycastHit;

namespace TSCustomLut;

/// <summary>
/// Estimates whether the camera focus is under real cover (tile ceiling, room, or hidden tile) via physics raycasts.
/// </summary>
internal sealed class IndoorDetector : IDisposable
{
    /// <summary>
    /// Minimum seconds between the end of one cycle and the start of the next. The short value
    /// applies when anything tracked changed since the last snapshot.
    /// </summary>
    private const float MovingCooldown = 0.06f;
    private const float StationaryCooldown = 0.75f;

    /// <summary>
    /// Horizontal distance of the four side probes from the focus point.
    /// </summary>
    private const float ProbeRadius = 0.7f;
    /// <summary>
    /// How far a wall hit is pushed out along its horizontal normal before searching down for a
    /// floor.
    /// </summary>
    private const float WallPullDistance = 0.9f;
    /// <summary>
    /// Probes start this far above the focus surface so they do not hit the floor they stand on.
    /// The same offset steps below a ceiling hit.
    /// </summary>
    private const float ProbeFloorOffset = 0.25f;
    /// <summary>
    /// Roof hits closer than this above a probe's start are ignored.
    /// </summary>
    private const float MinCeilingClearance = 0.4f;
    /// <summary>
    /// Length of every upward ray: the camera roof ray and the probe rays.
    /// </summary>
    private const float MaxCeilingHeight = 22f;
    /// <summary>
    /// Lower bound for the focus ray length. The far clip plane plus 50 is used when that is
    /// larger.
    /// </summary>
    private const float MinViewRayDistance = 250f;
    /// <summary>
    /// Exponential smoothing rate per second for the indoor factor.
    /// </summary>
    private const float SmoothSpeed = 4.5f;

    /// <summary>
    /// 0 starts a cycle, 1 and 2 run side probes, and any other value finishes the cycle.
    /// </summary>
    private int _phase;
    /// <summary>
    /// Starts far in the past so the first cycle is never held back by a cooldown.
    /// </summary>
    private float _lastCycleEndTime = -100f;

    /// <summary>
    /// Value the smoothed factor moves toward. It is set only when a cycle ends or fails.
    /// </summary>
    private float _targetIndoor;
    private float _smoothedIndoor;

    /// <summary>
    /// Snapshot written in phase 0 and read by EvaluateProbe in later phases.
    /// </summary>
    private float3 _pendingSurfacePos;
    private float3 _pendingCamPos;
    private bool _pendingCamUnderRoof;
    private bool _pendingHasHide;
    private float3 _pendingHideMin;
    private float3 _pendingHideMax;
    private bool _pendingHasCut;
    private float3 _pendingCutMin;
    private float3 _pendingCutMax;
    /// <summary>
    /// Weighted sum of covered probes, at most 6 (2 + 1 + 1 + 1 + 1).
    /// </summary>
    private float _pendingCovered;
    private bool _pendingCenterCovered;
    /// <summary>
    /// Number of covered side probes, 0 to 4.
    /// </summary>
    private int _pendingSideCovered;

    /// <summary>
    /// Values from the last cycle that started, compared in phase 0 to choose the cooldown.
    /// </summary>
    private bool _hasMotionSnapshot;
    private float3 _lastCamPos;
    private float3 _lastCamFwd;
    private bool _lastHasHide;
    private float _lastHideMinY;
    private bool _lastHasCut;
    private float3 _lastCutCenter;
    private float _lastPlaneY;

    /// <summary>
    /// The tile, prop and board-mat filters are used for the focus and floor rays.
    /// </summary>
    private readonly CollisionFilter _tileFilter =
        BouncePhysicsLayers.GetQueryFilterByLayerNames("Tile");
    private readonly CollisionFilter _propFilter =
        BouncePhysicsLayers.GetQueryFilterByLayerNames("Props");
    private readonly CollisionFilter _boardMatFilter =
        BouncePhysicsLayers.GetQueryFilterByLayerNames("Board Mat");
    /// <summary>
    /// Includes the hidden layers so hidden cover can be found and classified.
    /// </summary>
    private readonly CollisionFilter _roofFilter = BouncePhysicsLayers.GetQueryFilterByLayerNames(
        "Tile",
        "TileHidden",
        "PropsHidden");

    /// <summary>
    /// Index 0 is the focus point itself. Indexes 1 to 4 are offset by plus or minus ProbeRadius
    /// along X and along Z, since float2.y is applied to Z.
    /// </summary>
    private readonly float2[] _offsets =
    {
        new float2(0f, 0f),
        new float2(ProbeRadius, 0f),
        new float2(-ProbeRadius, 0f),
        new float2(0f, ProbeRadius),
        new float2(0f, -ProbeRadius),
    };

    /// <summary>
    /// The centre probe counts double, so the centre plus two sides reach the same sum as all four
    /// sides.
    /// </summary>
    private readonly float[] _weights = { 2f, 1f, 1f, 1f, 1f };

    public float IndoorFactor => _smoothedIndoor;

    /// <summary>
    /// Clears both the cycle and the smoothing, so the factor drops to zero at once and the next
    /// tick starts a fresh cycle with no cooldown.
    /// </summary>
    public void Reset()
    {
        _phase = 0;
        _lastCycleEndTime = -100f;
        _hasMotionSnapshot = false;
        _targetIndoor = 0f;
        _smoothedIndoor = 0f;
    }

    /// <summary>
    /// Discards only an in-flight probe cycle (motion/suspend interruption).
    /// Keeps the current <see cref="IndoorFactor"/> smoothing state.
    /// </summary>
    public void CancelPendingCycle() => _phase = 0;

    /// <summary>
    /// Returns 0 and resets when disabled, without a camera, or outside a board session. Otherwise
    /// it advances one phase, then eases the factor toward the target.
    /// </summary>
    public float Update(Camera cam, bool enabled)
    {
        if (
            !enabled
            || cam == null
            || !BoardSessionManager.HasInstance
            || !BoardSessionManager.InBoard
            || !CameraController.HasInstance
        )
        {
            Reset();
            return 0f;
        }

        TickTimeSlicedSample(cam, Time.unscaledTime);

        var smoothDt = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.25f);
        // Frame-rate independent easing. At 60 fps, dt ≈ 0.0167 gives t = 1 − exp(−0.075) ≈ 0.072,
        // so about 7% of the gap closes each frame. The dt clamp caps t near 0.68 after a long
        // stall.
        var t = 1f - Mathf.Exp(-smoothDt * SmoothSpeed);
        _smoothedIndoor = Mathf.Lerp(_smoothedIndoor, _targetIndoor, t);
        // Snaps the tail of the decay to exactly zero instead of approaching it forever.
        if (_smoothedIndoor < 0.002f) _smoothedIndoor = 0f;

        return _smoothedIndoor;
    }

    /// <summary>
    /// Each call runs at most one phase, so one Update casts only a handful of rays. A missing
    /// physics world resets everything.
    /// </summary>
    private void TickTimeSlicedSample(Camera cam, float now)
    {
        if (!PhysicsEngine.TryGetDefaultEngine(out var engine) || !engine.PhysicsWorld.IsCreated)
        {
            Reset();
            return;
        }

        // Taken by reference so the physics world struct is not copied for every cast.
        ref var world = ref engine.PhysicsWorld;

        switch (_phase)
        {
            case 0:
            {
                var camPos = (float3)cam.transform.position;
                var camFwd = (float3)cam.transform.forward;

                var hideSize = (Vector3)Shader.GetGlobalVector(GlobalShaderData.ID_HideCubeBoundsSize);
                // The hide cube counts as active only when all three size components exceed 0.1.
                var hasHide = hideSize.x > 0.1f && hideSize.y > 0.1f && hideSize.z > 0.1f;
                var hideCenter = hasHide
                    ? (Vector3)Shader.GetGlobalVector(GlobalShaderData.ID_HideCubeBoundsCenter)
                    : Vector3.zero;
                // Used only for motion detection below.
                var hideMinY = hasHide ? hideCenter.y - hideSize.y * 0.5f : 0f;

                CutVolume cutActive = default;
                var cutBounds = default(Bounds);
                var hasCut = CameraController.TryGetCutVolume(ref cutActive, ref cutBounds) &&
                    cutActive != null &&
                    cutActive.Active;
                var cutCenter =  hasCut ? (float3)cutBounds.center : float3.zero;
                var planeY = CameraController.CameraPlaneHeight;

                // The first cycle always counts as moving. Otherwise any of these counts: the
                // camera moves over 0.02 units (0.0004 squared), its forward direction changes,
                // the hide floor moves over 0.03, the cut centre moves over about 0.032, or the
                // plane height moves over 0.03.
                var moving = !_hasMotionSnapshot
                    || math.distancesq(camPos, _lastCamPos) > 0.0004f
                    || math.distancesq(camFwd, _lastCamFwd) > 0.00001f
                    || hasHide != _lastHasHide
                    || (hasHide && Mathf.Abs(hideMinY - _lastHideMinY) > 0.03f)
                    || hasCut != _lastHasCut
                    || (
                        hasCut
                        && math.distancesq(
                            cutCenter,
                            _lastCutCenter
                            ) > 0.001f
                        )
                    || Mathf.Abs(planeY - _lastPlaneY) > 0.03f;

                // Returns without touching the phase, so phase 0 is retried on each call. Example:
                // stationary, last cycle ended at 10.0, now 10.5, and 0.5 < 0.75, so it waits.
                if (now - _lastCycleEndTime < (moving ? MovingCooldown : StationaryCooldown))
                    return;

                // The snapshot is updated only once a cycle actually starts.
                _hasMotionSnapshot = true;
                _lastCamPos = camPos;
                _lastCamFwd = camFwd;
                _lastHasHide = hasHide;
                _lastHideMinY = hideMinY;
                _lastHasCut = hasCut;
                _lastCutCenter = cutCenter;
                _lastPlaneY = planeY;

                _pendingCamPos = camPos;
                _pendingHasHide = hasHide;
                if (hasHide)
                {
                    var half = hideSize * 0.5f;
                    _pendingHideMin = hideCenter - half;
                    _pendingHideMax = hideCenter + half;
                }
                else
                {
                    _pendingHideMin = float3.zero;
                    _pendingHideMax = float3.zero;
                }

                _pendingHasCut = hasCut;
                _pendingCutMin = hasCut ? (float3)cutBounds.min : float3.zero;
                _pendingCutMax = hasCut ? (float3)cutBounds.max : float3.zero;

                // The ray starts 0.05 above the camera, and hits reported below that start height
                // are not counted as a roof.
                var camRoofHit = default(HitInfo);
                _pendingCamUnderRoof =
                    engine.Raycast(
                        new float3(camPos.x, camPos.y + 0.05f, camPos.z),
                        new float3(0f, 1f, 0f),
                        ref camRoofHit,
                        MaxCeilingHeight,
                        _roofFilter
                        ) &&
                    camRoofHit.point.y >= camPos.y + 0.05f;

                var viewMaxDist = Mathf.Max(MinViewRayDistance, cam.farClipPlane + 50f);

                // With no focus surface the cycle ends at once with a target of 0, and the
                // cooldown restarts from now.
                if (
                    !TryResolveFocusSurface(
                        ref world,
                        cam,
                        camPos,
                        viewMaxDist,
                        _pendingCamUnderRoof,
                        _pendingHasHide,
                        in _pendingHideMin,
                        in _pendingHideMax,
                        _pendingHasCut,
                        in _pendingCutMin,
                        in _pendingCutMax,
                        out _pendingSurfacePos
                        )
                )
                {
                    _targetIndoor = 0f;
                    _lastCycleEndTime = now;
                    return;
                }

                // Accumulators are cleared here because phases 1 to 3 only add to them.
                _pendingCovered = 0f;
                _pendingCenterCovered = false;
                _pendingSideCovered = 0;
                _phase = 1;
                break;
            }

            case 1:
            {
                // The centre probe runs before any side probe. EvaluateProbe relies on
                // _pendingCenterCovered being settled when the sides are checked.
                if (EvaluateProbe(ref world, 0))
                {
                    _pendingCovered += _weights[0];
                    _pendingCenterCovered = true;
                }

                if (EvaluateProbe(ref world, 1))
                {
                    _pendingCovered += _weights[1];
                    _pendingSideCovered++;
                }

                _phase = 2;
                break;
            }

            case 2:
            {
                for (var i = 2; i <= 3; i++)
                {
                    if (!EvaluateProbe(ref world, i))
                        continue;

                    _pendingCovered += _weights[i];
                    _pendingSideCovered++;
                }

                _phase = 3;
                break;
            }

            default:
            {
                if (EvaluateProbe(ref world, 4))
                {
                    _pendingCovered += _weights[4];
                    _pendingSideCovered++;
                }

                // Needs the centre or at least three sides covered. Mathf.SmoothStep eases from
                // 0.3 to 0.72 by cov, so a covered result lies between about 0.41 and 0.72.
                // Example: centre plus two sides gives cov = 4/6, eased 0.741, target ≈ 0.61.
                // Three sides alone give 0.5 and a target of 0.51.
                if (!_pendingCenterCovered && _pendingSideCovered < 3)
                {
                    _targetIndoor = 0f;
                }
                else
                {
                    var cov = Mathf.Clamp01(_pendingCovered / 6f);
                    _targetIndoor = Mathf.SmoothStep(0.3f, 0.72f, cov);
                }

                // The cooldown for the next cycle is measured from here.
                _phase = 0;
                _lastCycleEndTime = now;
                break;
            }
        }
    }

    /// <summary>
    /// Casts one upward ray above a probe point. Hidden cover counts at once: a hidden roof hit, or
    /// a hidden prop inside an overlapping hide or cut volume. A visible roof counts only when the
    /// camera is under a roof too, or when it sits 0.15 below the lowest visible roof and the
    /// centre probe is covered (or this is the centre).
    /// </summary>
    private bool EvaluateProbe(ref PhysicsWorld world, int index)
    {
        var baseX = _pendingSurfacePos.x + _offsets[index].x;
        var baseZ = _pendingSurfacePos.z + _offsets[index].y;
        var floorY = _pendingSurfacePos.y + ProbeFloorOffset;
        var minCeilingY = floorY + MinCeilingClearance;
        // Example: surface y = 2 gives a ray from 2.25 to 24.25, and hits below 2.65 are ignored.
        var maxCeilingY = floorY + MaxCeilingHeight;

        var col = new RoofProbeCollector
        {
            MaxFraction = 1f,
            MinValidY = minCeilingY,
            MinUncutRoofY = float.MaxValue,
            HasHide = _pendingHasHide,
            HideMin = _pendingHideMin,
            HideMax = _pendingHideMax,
            HasCut = _pendingHasCut,
            CutMin = _pendingCutMin,
            CutMax = _pendingCutMax,
        };

        var input = new RaycastInput
        {
            Start = new float3(baseX, floorY, baseZ),
            End = new float3(baseX, maxCeilingY, baseZ),
            Filter = _roofFilter,
        };
        world.CastRay(input, ref col);

        var coveredByHidden = col.HasHiddenRoof;
        if (!coveredByHidden)
        {
            var propCol = new HiddenPropRoofCollector
            {
                MaxFraction = 1f,
                MinValidY = minCeilingY,
                HasHide = _pendingHasHide,
                HideMin = _pendingHideMin,
                HideMax = _pendingHideMax,
                HasCut = _pendingHasCut,
                CutMin = _pendingCutMin,
                CutMax = _pendingCutMax,
            };

            // Prop mesh may sit under cut/hide volumes in Y even when its XZ tile does not.
            var touchesHide = _pendingHasHide
                && _pendingHideMin.y < maxCeilingY
                && _pendingHideMax.y > minCeilingY
                && baseX >= _pendingHideMin.x
                && baseX <= _pendingHideMax.x
                && baseZ >= _pendingHideMin.z
                && baseZ <= _pendingHideMax.z;
            var touchesCut = _pendingHasCut
                && _pendingCutMin.y < maxCeilingY
                && _pendingCutMax.y > minCeilingY
                && baseX >= _pendingCutMin.x
                && baseX <= _pendingCutMax.x
                && baseZ >= _pendingCutMin.z
                && baseZ <= _pendingCutMax.z;

            // The prop ray is cast only when the probe column overlaps a volume. It starts 0.1
            // below the clearance height.
            if (touchesHide || touchesCut)
            {
                var propInput = new RaycastInput
                {
                    Start = new float3(baseX, minCeilingY - 0.1f, baseZ),
                    End = new float3(baseX, maxCeilingY, baseZ),
                    Filter = _propFilter,
                };
                world.CastRay(propInput, ref propCol);
                coveredByHidden = propCol.Found;
            }
        }

        if (coveredByHidden)
            return true;

        // Without any visible roof above, the probe is uncovered.
        if (!col.HasUncutRoof)
            return false;

        // For side probes, the camera-height test applies only once the centre is covered, so side
        // roofs alone cannot satisfy it.
        var cameraBelowUncutRoof =
            (index == 0 || _pendingCenterCovered)
            && _pendingCamPos.y < col.MinUncutRoofY - 0.15f;

        return _pendingCamUnderRoof || cameraBelowUncutRoof;
    }

    /// <summary>
    /// Collects every roof hit along the ray. The first hidden hit zeroes MaxFraction to end the
    /// cast, while visible hits only record the lowest roof height.
    /// </summary>
    private struct RoofProbeCollector : ICollector<RaycastHit>
    {
        public float MaxFraction { readonly get; set; }
        public int NumHits => (HasHiddenRoof || HasUncutRoof) ? 1 : 0;

        public float MinValidY;
        public bool HasHiddenRoof;
        public bool HasUncutRoof;
        public float MinUncutRoofY;
        public bool HasHide;
        public float3 HideMin;
        public float3 HideMax;
        public bool HasCut;
        public float3 CutMin;
        public float3 CutMax;

        public bool EarlyOutOnFirstHit => false;

        public bool AddHit(RaycastHit hit)
        {
            // Hits with no handle or below the clearance height are skipped.
            if (hit.PhysHandle == default || hit.Position.y < MinValidY)
                return false;

            if (IsRayHitHidden(hit, HasHide, HideMin, HideMax, HasCut, CutMin, CutMax))
            {
                HasHiddenRoof = true;
                MaxFraction = 0f;
                return true;
            }

            HasUncutRoof = true;
            if (hit.Position.y < MinUncutRoofY)
                MinUncutRoofY = hit.Position.y;
            return false;
        }
    }

    /// <summary>
    /// Records only hidden hits and stops at the first one. Visible props are ignored.
    /// </summary>
    private struct HiddenPropRoofCollector : ICollector<RaycastHit>
    {
        public float MaxFraction { readonly get; set; }
        public int NumHits => Found ? 1 : 0;

        public float MinValidY;
        public bool Found;
        public bool HasHide;
        public float3 HideMin;
        public float3 HideMax;
        public bool HasCut;
        public float3 CutMin;
        public float3 CutMax;

        public bool EarlyOutOnFirstHit => false;

        public bool AddHit(RaycastHit hit)
        {
            if (hit.PhysHandle == default || hit.Position.y < MinValidY)
                return false;
            if (!IsRayHitHidden(hit, HasHide, HideMin, HideMax, HasCut, CutMin, CutMax))
                return false;

            Found = true;
            MaxFraction = 0f;
            return true;
        }
    }

    /// <summary>
    /// Tries the centre-screen ray on tiles, then props, then the board mat. An upward-facing hit
    /// is used directly. A downward face means a ceiling, so it searches for a floor 12 below. A
    /// wall is stepped away from and searched below. With no hit, it uses the floor under the
    /// camera if roofed, else the camera plane.
    /// </summary>
    private bool TryResolveFocusSurface(
        ref PhysicsWorld world,
        Camera cam,
        float3 camPos,
        float viewMaxDist,
        bool camUnderRoof,
        bool hasHideBounds,
        in float3 hideMin,
        in float3 hideMax,
        bool hasCutBounds,
        in float3 cutMin,
        in float3 cutMax,
        out float3 surfacePos
        )
    {
        var ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
        var rayOrigin = (float3)ray.origin;
        // Falls back to straight down if the ray direction cannot be normalised.
        var rayDir = math.normalizesafe((float3)ray.direction, new float3(0f, -1f, 0f));

        var found = TryCastClosestVisible(
            ref world,
            rayOrigin,
            rayDir,
            viewMaxDist,
            _tileFilter,
            hasHideBounds,
            in hideMin,
            in hideMax,
            hasCutBounds,
            in cutMin,
            in cutMax,
            out var centerHit);
        if (!found)
            found = TryCastClosestVisible(
                ref world,
                rayOrigin,
                rayDir,
                viewMaxDist,
                _propFilter,
                hasHideBounds,
                in hideMin,
                in hideMax,
                hasCutBounds,
                in cutMin,
                in cutMax,
                out centerHit);
        if (!found)
            found = TryCastClosestVisible(
                ref world,
                rayOrigin,
                rayDir,
                viewMaxDist,
                _boardMatFilter,
                hasHideBounds,
                in hideMin,
                in hideMax,
                hasCutBounds,
                in cutMin,
                in cutMax,
                out centerHit);

        if (found)
        {
            // Normals with y at or above 0.35 are treated as floor-like surfaces.
            if (centerHit.SurfaceNormal.y >= 0.35f)
            {
                surfacePos = centerHit.Position;
                return true;
            }

            if (centerHit.SurfaceNormal.y < -0.35f)
            {
                var underFloorPos = centerHit.Position - new float3(0f, ProbeFloorOffset, 0f);
                if (
                    TryFindVisibleFloorBelow(
                        ref world,
                        underFloorPos,
                        12f,
                        hasHideBounds,
                        in hideMin,
                        in hideMax,
                        hasCutBounds,
                        in cutMin,
                        in cutMax,
                        out var floorY
                        )
                )
                    surfacePos = new float3(underFloorPos.x, floorY, underFloorPos.z);
                else
                    surfacePos = new float3(
                        underFloorPos.x,
                        Mathf.Min(camPos.y - 0.5f, CameraController.CameraPlaneHeight),
                        underFloorPos.z
                        );
                return true;
            }

            var n = new float3(centerHit.SurfaceNormal.x, 0f, centerHit.SurfaceNormal.z);
            var nLenSq = math.lengthsq(n);
            // Example: normal (0.6, 0.2, 0.8) flattens to (0.6, 0, 0.8), length 1, so the point
            // moves 0.9 along it. Below a squared length of 0.01, the hit is used unmoved.
            var onFace =
                nLenSq > 0.01f ? centerHit.Position + n * math.rsqrt(nLenSq) * WallPullDistance : centerHit.Position;

            if (
                TryFindVisibleFloorBelow(
                    ref world,
                    onFace + new float3(0f, ProbeFloorOffset, 0f),
                    8f,
                    hasHideBounds,
                    in hideMin,
                    in hideMax,
                    hasCutBounds,
                    in cutMin,
                    in cutMax,
                    out var sideFloorY
                    )
            )
                surfacePos = new float3(onFace.x, sideFloorY, onFace.z);
            else
                surfacePos = new float3(
                    onFace.x,
                    Mathf.Min(onFace.y, CameraController.CameraPlaneHeight),
                    onFace.z
                    );
            return true;
        }

        if (camUnderRoof)
        {
            if (
                TryFindVisibleFloorBelow(
                    ref world,
                    camPos,
                    10f,
                    hasHideBounds,
                    in hideMin,
                    in hideMax,
                    hasCutBounds,
                    in cutMin,
                    in cutMax,
                    out var floorY
                    )
            )
                surfacePos = new float3(camPos.x, floorY, camPos.z);
            else
                surfacePos = new float3(camPos.x, camPos.y - 0.5f, camPos.z);
            return true;
        }

        // Example: origin y = 20, plane y = 0, dir.y = −0.5 gives dist = 40. It is accepted if
        // within viewMaxDist.
        if (rayDir.y < -0.05f)
        {
            var planeY = CameraController.CameraPlaneHeight;
            var dist = (planeY - rayOrigin.y) / rayDir.y;
            if (dist > 0f && dist <= viewMaxDist)
            {
                var hit = rayOrigin + rayDir * dist;
                surfacePos = new float3(hit.x, planeY, hit.z);
                return true;
            }
        }

        surfacePos = default;
        return false;
    }

    /// <summary>
    /// Looks down for the nearest visible tile, then board mat, skipping props. On failure floorY
    /// is the start height.
    /// </summary>
    private bool TryFindVisibleFloorBelow(
        ref PhysicsWorld world,
        float3 start,
        float maxDownDist,
        bool hasHideBounds,
        in float3 hideMin,
        in float3 hideMax,
        bool hasCutBounds,
        in float3 cutMin,
        in float3 cutMax,
        out float floorY
        )
    {
        var down = new float3(0f, -1f, 0f);
        if (
            TryCastClosestVisible(
            ref world,
            start,
            down,
            maxDownDist,
            _tileFilter,
            hasHideBounds,
            in hideMin,
            in hideMax,
            hasCutBounds,
            in cutMin,
            in cutMax,
            out var hit) ||
            TryCastClosestVisible(
            ref world,
            start,
            down,
            maxDownDist,
            _boardMatFilter,
            hasHideBounds,
            in hideMin,
            in hideMax,
            hasCutBounds,
            in cutMin,
            in cutMax,
            out hit)
            )
        {
            floorY = hit.Position.y;
            return true;
        }

        floorY = start.y;
        return false;
    }

    /// <summary>
    /// Each accepted hit lowers MaxFraction to its own fraction, so only nearer hits are accepted
    /// afterwards. The result is the nearest non-hidden hit, and rays pass through hidden geometry.
    /// </summary>
    private struct ClosestVisibleCollector : ICollector<RaycastHit>
    {
        public float MaxFraction { readonly get; set; }
        public bool Found;
        public RaycastHit Closest;
        public bool HasHide;
        public float3 HideMin;
        public float3 HideMax;
        public bool HasCut;
        public float3 CutMin;
        public float3 CutMax;

        public bool EarlyOutOnFirstHit => false;
        public int NumHits => Found ? 1 : 0;

        public bool AddHit(RaycastHit hit)
        {
            if (hit.PhysHandle == default)
                return false;

            if (IsRayHitHidden(hit, HasHide, HideMin, HideMax, HasCut, CutMin, CutMax))
                return false;

            MaxFraction = hit.Fraction;
            Closest = hit;
            Found = true;
            return true;
        }
    }

    /// <summary>
    /// The ray starts 0.05 along dir so a surface at the origin is not hit.
    /// </summary>
    private static bool TryCastClosestVisible(
        ref PhysicsWorld world,
        float3 origin,
        float3 dir,
        float maxDist,
        CollisionFilter filter,
        bool hasHideBounds,
        in float3 hideMin,
        in float3 hideMax,
        bool hasCutBounds,
        in float3 cutMin,
        in float3 cutMax,
        out RaycastHit visibleHit
        )
    {
        var collector = new ClosestVisibleCollector
        {
            MaxFraction = 1f,
            HasHide = hasHideBounds,
            HideMin = hideMin,
            HideMax = hideMax,
            HasCut = hasCutBounds,
            CutMin = cutMin,
            CutMax = cutMax,
        };

        var input = new RaycastInput
        {
            Start = origin + dir * 0.05f,
            End = origin + dir * maxDist,
            Filter = filter,
        };

        world.CastRay(input, ref collector);
        visibleHit = collector.Closest;
        return collector.Found;
    }

    /// <summary>
    /// Only placeables can be hidden. Other hits, and any exception while checking, count as
    /// visible. The checks run in order: the cut volume contains the hit point, the hide box
    /// contains the base of the selection bounds, or shader state marks it hidden.
    /// </summary>
    private static bool IsRayHitHidden(
        in RaycastHit hit,
        bool hasHideBounds,
        in float3 hideMin,
        in float3 hideMax,
        bool hasCutBounds,
        in float3 cutMin,
        in float3 cutMax
        )
    {
        PlaceableRef placeableRef = default;
        if (!hit.PhysHandle.TryGetTargetAsPlaceableRef(ref placeableRef))
            return false;

        if (hasCutBounds && ContainsPoint(cutMin, cutMax, hit.Position))
            return true;

        try
        {
            if (hasHideBounds)
            {
                var bounds = placeableRef.SelectionBounds;
                // Uses the bottom centre of the bounds, so a placeable is judged by its base even
                // if its top leaves the hide box.
                var sample = new float3(bounds.center.x, bounds.min.y, bounds.center.z);
                if (ContainsPoint(hideMin, hideMax, sample))
                    return true;
            }

            if (BoardSessionManager.BoardPresentation is not null)
            {
                var shaderStateRef = new HitInfo(
                    hit.Position,
                    0f,
                    hit.SurfaceNormal,
                    hit.PhysHandle,
                    hit.RigidBodyIndex,
                    hit.ColliderKey).GetShaderState();

                if (shaderStateRef.IsValid)
                {
                    var shaderState = shaderStateRef.State;
                    if (!shaderState.DropDirectionIsIn
                        || shaderState.IsPlaceableHiddenByVolume
                        || shaderState.ExplicitlyHidden)
                        return true;
                }
            }
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Inclusive on every face.
    /// </summary>
    private static bool ContainsPoint(in float3 min, in float3 max, float3 p)
    {
        return p.x >= min.x
            && p.x <= max.x
            && p.y >= min.y
            && p.y <= max.y
            && p.z >= min.z
            && p.z <= max.z;
    }

    public void Dispose()
    {
    }
}

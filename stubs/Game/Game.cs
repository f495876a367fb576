/*
 * Stand-in for the game's own managers that the plugin reads: the singleton base, the board
 * session (BoardSessionManager with its board id and presentation), the camera controller with its
 * cut volume, the app state flag, the atmosphere's exposure and the global shader ids of the hide
 * cube. The host plays the game: it makes the instances and enters or leaves a board.
 */
using System;
using Bounce.Singletons;
using UnityEngine;

namespace Bounce.Singletons
{
    /// <summary>One live instance per type, made by the host with new; Clear is the stand-in's own.</summary>
    public abstract class Singleton<T> where T : Singleton<T>
    {
        protected Singleton()
        {
            Instance = (T)this;
        }

        public static T Instance { get; private set; }
        public static bool HasInstance => Instance is not null;

        public static void Clear() => Instance = null;
    }
}

public struct BoardId
{
    public BoardId(Guid value)
    {
        Value = value;
    }

    public Guid Value { get; }
}

public struct BoardInfo
{
    public BoardInfo(BoardId id)
    {
        Id = id;
    }

    public BoardId Id { get; }
    public bool IsValid => Id.Value != Guid.Empty;
}

/// <summary>The presentation of the board being played; there while in a board.</summary>
public sealed class BoardPresentation
{
}

public sealed class BoardSessionManager : Singleton<BoardSessionManager>
{
    private BoardInfo _board;
    private BoardPresentation _presentation;

    public static bool InBoard => HasInstance && Instance._presentation is not null;
    public static BoardInfo CurrentBoardInfo => HasInstance ? Instance._board : default;
    public static BoardPresentation BoardPresentation => HasInstance ? Instance._presentation : null;

    /// <summary>Stand-in's own: the host enters the board with this id.</summary>
    public void EnterBoard(Guid id)
    {
        _board = new BoardInfo(new BoardId(id));
        _presentation = new BoardPresentation();
    }

    /// <summary>Stand-in's own: the host leaves the board.</summary>
    public void LeaveBoard()
    {
        _board = default;
        _presentation = null;
    }
}

public sealed class CutVolume
{
    public bool Active { get; set; }

    /// <summary>Stand-in's own: where the volume cuts.</summary>
    public Bounds Bounds { get; set; }
}

public sealed class CameraController : Singleton<CameraController>
{
    /// <summary>Stand-in's own: what the host's camera rig holds.</summary>
    public Camera Camera;
    public CutVolume Cut;
    public float PlaneHeight;

    public static float CameraPlaneHeight => HasInstance ? Instance.PlaneHeight : 0f;

    public static Camera GetCamera() => HasInstance ? Instance.Camera : null;

    public static bool TryGetCutVolume(ref CutVolume cutVolume, ref Bounds bounds)
    {
        if (!HasInstance || Instance.Cut is null)
        {
            return false;
        }

        cutVolume = Instance.Cut;
        bounds = Instance.Cut.Bounds;
        return true;
    }
}

public static class AppStateManager
{
    public static bool UsingCodeInjection { get; set; }
}

public sealed class AtmosphereManager : Singleton<AtmosphereManager>
{
    private readonly AtmosphereApplier _applier = new AtmosphereApplier();

    /// <summary>Stand-in's own: the host sets the exposure the atmosphere currently applies.</summary>
    public void SetExposure(float exposure) => _applier.Set(exposure);
}

public sealed class AtmosphereApplier
{
    private float _currentExposure = 1f;

    internal void Set(float exposure) => _currentExposure = exposure;
}

public static class GlobalShaderData
{
    public static readonly int ID_HideCubeBoundsSize = Shader.PropertyToID("_HideCubeBoundsSize");
    public static readonly int ID_HideCubeBoundsCenter = Shader.PropertyToID("_HideCubeBoundsCenter");
}

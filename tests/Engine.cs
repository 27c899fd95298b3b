// Every test starts a fresh stand-in engine; the engine is static, so tests run one at a time.
using System;
using TORLERIA;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class EngineTest : IDisposable
{
    protected EngineTest()
    {
        UnityHost.Start();
        UnityHost.LogWriter = null;
    }

    public virtual void Dispose() => Assert.Empty(UnityHost.Exceptions);
}

/// <summary>Scene pieces and device input the tests share.</summary>
public static class TestScene
{
    /// <summary>A solid box, or a trigger when asked.</summary>
    public static BoxCollider Box(string name, Vector3 center, Vector3 size, bool trigger = false, Quaternion rotation = default)
    {
        var box = new GameObject(name).AddComponent<BoxCollider>();
        box.transform.SetPositionAndRotation(center, rotation == default ? Quaternion.identity : rotation);
        box.size = size;
        box.isTrigger = trigger;
        return box;
    }

    public static BoxCollider2D Box2D(string name, Vector2 center, Vector2 size, bool trigger = false)
    {
        var go = new GameObject(name);
        go.transform.position = center;
        var box = go.AddComponent<BoxCollider2D>();
        box.size = size;
        box.isTrigger = trigger;
        return box;
    }

    /// <summary>A water volume: a trigger box.</summary>
    public static TORLERIA_WaterVolume Water(Vector3 center, Vector3 size) => Box("Water", center, size, true).gameObject.AddComponent<TORLERIA_WaterVolume>();

    /// <summary>Points the PlayerInput of go (added when missing) at the given actions, else at new project actions,
    /// with the given default map; returns the actions.</summary>
    public static InputActionAsset Input(GameObject go, InputActionAsset actions = null, string map = "Exploration")
    {
        var input = go.GetComponent<PlayerInput>() ?? go.AddComponent<PlayerInput>();
        actions ??= new TORLERIA_InputActions().asset;
        UnityHost.Set(input, "m_Actions", actions);
        UnityHost.Set(input, "m_DefaultActionMap", map);
        return actions;
    }

    public static void Hold(string control, int frames)
    {
        InputStandIn.Set(control, 1f);
        UnityHost.Frames(frames);
        InputStandIn.Release(control);
    }

    /// <summary>One frame held, then one frame released.</summary>
    public static void Press(string control)
    {
        Hold(control, 1);
        UnityHost.Frame();
    }
}

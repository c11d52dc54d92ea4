// Stand-in for the Wwise Unity integration: the sound engine, emitters and listeners.
using System.Collections.Generic;
using UnityEngine;

public enum AKRESULT { AK_Success = 1, AK_Fail = 2 }

public static class AkSoundEngine
{
    private static readonly HashSet<GameObject> Registered = new();
    private static readonly Dictionary<(GameObject, GameObject), float> BusVolumes = new();
    internal static bool initialized;

    public static bool IsInitialized() => initialized;
    /// <summary>Starts the sound engine; the game does this once at start-up.</summary>
    public static void Init() => initialized = true;
    public static bool IsGameObjectRegistered(GameObject gameObject) => gameObject && Registered.Contains(gameObject);
    public static AKRESULT RegisterGameObj(GameObject gameObject) { Registered.Add(gameObject); return AKRESULT.AK_Success; }
    public static AKRESULT UnregisterGameObj(GameObject gameObject) { Registered.Remove(gameObject); return AKRESULT.AK_Success; }

    public static AKRESULT SetGameObjectOutputBusVolume(GameObject emitter, GameObject listener, float volume)
    {
        if (!IsGameObjectRegistered(emitter) || !IsGameObjectRegistered(listener)) return AKRESULT.AK_Fail;
        BusVolumes[(emitter, listener)] = volume;
        return AKRESULT.AK_Success;
    }

    /// <summary>The output bus volume from an emitter to a listener; 1 until set.</summary>
    public static float GetGameObjectOutputBusVolume(GameObject emitter, GameObject listener) =>
        BusVolumes.TryGetValue((emitter, listener), out var volume) ? volume : 1f;
}

/// <summary>A sound emitter; registers its game object with the sound engine while it exists.</summary>
public class AkGameObj : MonoBehaviour
{
    private void Awake() => AkSoundEngine.RegisterGameObj(gameObject);
    private void OnDestroy() => AkSoundEngine.UnregisterGameObj(gameObject);
}

public class AkAudioListener : MonoBehaviour
{
    public sealed class Listeners
    {
        public readonly List<AkAudioListener> ListenerList = new();
    }

    public static Listeners DefaultListeners { get; } = new();

    private void Awake() { AkSoundEngine.RegisterGameObj(gameObject); DefaultListeners.ListenerList.Add(this); }
    private void OnDestroy() { DefaultListeners.ListenerList.Remove(this); AkSoundEngine.UnregisterGameObj(gameObject); }
}

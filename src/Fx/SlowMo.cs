using UnityEngine;

/// Real-time-bounded BraveTime slow-mo. A wall-clock deadline guarantees release and restores normal time.
namespace GungeonRounds.Fx {
public static class SlowMo {
    static GameObject _src;
    static float _start = -1f, _until = -1f;

    static float _scale = 1f;

    public static bool On => _until > 0;

    public static void Start(float scale, float realSeconds) {
        // One persistent object keys the multiplier, so the same key clears it after scene loads.
        if (_src == null) { _src = new GameObject("GR_SlowMo"); Object.DontDestroyOnLoad(_src); }
        _scale = Mathf.Clamp(scale, 0.1f, 1f);
        _start = Time.realtimeSinceStartup;
        // Lasts at least 0.1s. Calling Start again restarts the timer and replaces the scale.
        _until = _start + Mathf.Max(0.1f, realSeconds);
        BraveTime.SetTimeScaleMultiplier(_scale, _src);
    }

    /// Each frame: restore at the deadline, or if the game is paused.
    public static void Tick() {
        if (_until <= 0f) return;
        float now = Time.realtimeSinceStartup;
        if (now >= _until || (GameManager.HasInstance && GameManager.Instance.IsPaused)) { Stop(); return; }
        // ease the last third back to 1x so the cut isn't a pop
        float p = (now - _start) / (_until - _start);
        BraveTime.SetTimeScaleMultiplier(
            p < 0.66f ? _scale : Mathf.Lerp(_scale, 1f, (p - 0.66f) / 0.34f), _src);
    }

    public static void Stop() {
        if (_src != null) BraveTime.ClearMultiplier(_src);
        // -1 marks it off. Stop may be called when nothing is running.
        _until = -1f;
    }
}
}

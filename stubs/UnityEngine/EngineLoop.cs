// Not part of the engine's API: the host's frame pump. The host start calls these to run frames and feed input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        const float Step = 1f / 60f;
        internal static float s_levelLoadTime;
        static readonly List<Event> s_events = new List<Event>();
        static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();
        static string s_typed = "";
        static bool s_inFrame, s_quitSent;

        /// <summary>Set by Quit or Application.Quit; the host stops when it sees it.</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>Runs one frame of 1/60 s: Start, Update, coroutines, LateUpdate, OnGUI passes, end-of-frame coroutines, destroys.</summary>
        public static void RunFrame()
        {
            s_inFrame = true;
            try
            {
                Time.s_frame++;
                // Every frame is a fixed 1/60 s step, scaled by timeScale, unlike Unity, which
                // measures real elapsed time; FixedUpdate is never called here at all.
                Time.s_delta = Step * Time.timeScale;
                Time.s_time += Time.s_delta;
                Time.s_unscaledDelta = Step;
                Time.s_unscaled += Step;
                // realtimeSinceStartup advances by the same fixed step rather than by wall-clock
                // time as in Unity, so it equals the unscaled frame time summed.
                Time.s_real += Step;

                // Keys pressed since the last frame are down (and held) this frame; last frame's are up.
                Input.s_up.Clear();
                foreach (KeyCode k in Input.s_held) Input.s_up.Add(k);
                Input.s_held.Clear(); Input.s_down.Clear();
                // A key stays held only for the single frame after it was pressed and reads as up
                // the frame after that, unlike Unity, where GetKey stays true until the key is
                // released.
                foreach (KeyCode k in s_pressed) { Input.s_held.Add(k); Input.s_down.Add(k); Input.s_up.Remove(k); }
                s_pressed.Clear();
                Input.s_inputString = s_typed;
                s_typed = "";

                MonoBehaviour[] all = MonoBehaviour.s_live.ToArray();
                foreach (MonoBehaviour mb in all)
                    if (Runs(mb) && !mb.m_started) Begin(mb);
                foreach (MonoBehaviour mb in all)
                    if (Runs(mb)) { if (!mb.m_started) Begin(mb); MonoBehaviour.Run(mb.M.Update); }
                RunInvokes();
                StepCoroutines(false);
                foreach (MonoBehaviour mb in MonoBehaviour.s_live.ToArray())
                    if (Runs(mb) && mb.m_started) MonoBehaviour.Run(mb.M.LateUpdate);

                GUI.Clear();
                Vector2 mouse = new Vector2(Input.s_mouse.x, Screen.height - Input.s_mouse.y);
                GuiPass(new Event { type = EventType.Layout, rawType = EventType.Layout, m_screenPos = mouse });
                Event[] queued = s_events.ToArray();
                s_events.Clear();
                foreach (Event e in queued) GuiPass(e);
                GuiPass(new Event { type = EventType.Repaint, rawType = EventType.Repaint, m_screenPos = mouse });

                StepCoroutines(true);
                RunDestroys();
            }
            finally { s_inFrame = false; }
            if (QuitRequested && !s_quitSent) SendQuit();
        }

        static bool Runs(MonoBehaviour mb) => !mb.m_dead && mb.m_enabled && mb.m_go != null && mb.m_go.activeInHierarchy;

        static void Begin(MonoBehaviour mb)
        {
            mb.CallStart();
            MethodInfo f = mb.M.OnApplicationFocus;
            if (f != null && f.GetParameters().Length == 1) MonoBehaviour.Call(mb, f, new object[] { true });
        }

        static void GuiPass(Event e)
        {
            Event.current = e;
            GUIUtility.s_nextId = 0;
            foreach (MonoBehaviour mb in MonoBehaviour.s_live.ToArray())
            {
                if (!Runs(mb) || !mb.m_started) continue;
                Action g = mb.M.OnGUI;
                if (g == null) continue;
                GUI.ResetState();
                try { g(); }
                catch (ExitGUIException) { }
                catch (Exception ex) { if (!(ex.InnerException is ExitGUIException)) Debug.LogException(ex); }
            }
            GUI.ResetState();
            Event.current = null;
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (MonoBehaviour mb in MonoBehaviour.s_live.ToArray())
            {
                if (mb.m_dead || mb.m_coroutines.Count == 0) continue;
                foreach (Coroutine c in mb.m_coroutines.ToArray())
                {
                    if (c.m_done || mb.m_dead || mb.m_go == null || !mb.m_go.activeInHierarchy) continue;
                    if (c.Ready(endOfFrame)) c.Step();
                }
            }
        }

        static void RunDestroys()
        {
            for (int guard = 0; guard < 16 && Object.s_pendingDestroy.Count > 0; guard++)
            {
                var due = new List<Object>();
                var keep = new List<KeyValuePair<Object, float>>();
                foreach (var p in Object.s_pendingDestroy)
                    if (p.Value <= Time.time) due.Add(p.Key); else keep.Add(p);
                Object.s_pendingDestroy.Clear();
                Object.s_pendingDestroy.AddRange(keep);
                if (due.Count == 0) break;
                foreach (Object o in due) o.DestroyNow();
            }
            MonoBehaviour.s_live.RemoveAll(m => m.m_dead);
        }

        // Invoke / InvokeRepeating
        sealed class Pending { public MonoBehaviour Mb; public string Name; public float At, Repeat; }
        static readonly List<Pending> s_invokes = new List<Pending>();
        static void RunInvokes()
        {
            foreach (Pending p in s_invokes.ToArray())
            {
                if (p.At > Time.time) continue;
                if (!p.Mb) { s_invokes.Remove(p); continue; }
                if (p.Repeat > 0) p.At += p.Repeat; else s_invokes.Remove(p);
                MethodInfo m = MonoBehaviour.FindMethod(p.Mb.GetType(), p.Name);
                if (m != null && Runs(p.Mb)) MonoBehaviour.Call(p.Mb, m, null);
            }
        }

        static Event Mouse(EventType t, float x, float y, Vector2 delta) => new Event { type = t, rawType = t, m_screenPos = new Vector2(x, y), button = 0, clickCount = 1, delta = delta };
        static void SetMouse(float x, float y) => Input.s_mouse = new Vector3(x, Screen.height - y, 0);

        /// <summary>The key is down for the next frame; a KeyDown event with its keyCode is queued.</summary>
        public static void PressKey(KeyCode k)
        {
            s_pressed.Add(k);
            s_events.Add(new Event { type = EventType.KeyDown, rawType = EventType.KeyDown, keyCode = k, m_screenPos = new Vector2(Input.s_mouse.x, Screen.height - Input.s_mouse.y) });
        }

        /// <summary>MouseDown then MouseUp at GUI coordinates (top-left origin), button 0.</summary>
        public static void Click(float x, float y)
        {
            SetMouse(x, y);
            s_pressed.Add(KeyCode.Mouse0);
            s_events.Add(Mouse(EventType.MouseDown, x, y, Vector2.zero));
            s_events.Add(Mouse(EventType.MouseUp, x, y, Vector2.zero));
        }

        /// <summary>MouseDown at the first point, MouseDrag to the second, MouseUp there.</summary>
        public static void Drag(float x0, float y0, float x1, float y1)
        {
            // Input.mousePosition is set to the end point only, so code polling it during the
            // MouseDown event already sees where the drag ends.
            SetMouse(x1, y1);
            s_pressed.Add(KeyCode.Mouse0);
            s_events.Add(Mouse(EventType.MouseDown, x0, y0, Vector2.zero));
            s_events.Add(Mouse(EventType.MouseDrag, x1, y1, new Vector2(x1 - x0, y1 - y0)));
            s_events.Add(Mouse(EventType.MouseUp, x1, y1, Vector2.zero));
        }

        /// <summary>A KeyDown event per character, and Input.inputString for the next frame.</summary>
        public static void Type(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            s_typed += text;
            foreach (char c in text)
                s_events.Add(new Event { type = EventType.KeyDown, rawType = EventType.KeyDown, character = c, m_screenPos = new Vector2(Input.s_mouse.x, Screen.height - Input.s_mouse.y) });
        }

        /// <summary>Writes the screen buffer of the last Repaint as a PNG.</summary>
        public static void SaveScreen(string path)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, Png.Encode(GUI.Pixels, Screen.width, Screen.height, false));
        }

        /// <summary>Asks the host to stop; behaviours get OnApplicationQuit.</summary>
        public static void Quit()
        {
            QuitRequested = true;
            if (!s_inFrame && !s_quitSent) SendQuit();
        }
        static void SendQuit()
        {
            s_quitSent = true;
            Application.RaiseQuitting();
            foreach (MonoBehaviour mb in MonoBehaviour.s_live.ToArray())
                if (!mb.m_dead) MonoBehaviour.Run(mb.M.OnApplicationQuit);
        }

        /// <summary>Makes the named scene active: destroys every root object not marked DontDestroyOnLoad, then raises SceneManager's events. Objects the caller creates afterwards belong to the new scene.</summary>
        public static void SetScene(string name)
        {
            string old = SceneManagement.SceneManager.s_active;
            var doomed = new List<GameObject>();
            foreach (Object o in Object.s_all)
                if (o is GameObject g && !g.m_dead && g.transform.parent == null && !g.m_ddol) doomed.Add(g);
            foreach (GameObject g in doomed) g.DestroyNow();
            SceneManagement.SceneManager.s_active = name;
            s_levelLoadTime = Time.time;
            SceneManagement.SceneManager.Raise(old, name);
        }
    }
}

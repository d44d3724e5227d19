// Stand-in for Unity's player loop (UnityEngine): the frame driver, Time, coroutines and WaitForSeconds.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    // Stand-in only (Unity has no such class): the host and the tests drive frames, key presses and resets with it.
    public static class Frames
    {
        private static readonly List<Object> Doomed = new List<Object>();

        // Each frame: time moves on by Time.deltaTime, then Start for new behaviours, FixedUpdate, Update,
        // coroutines, LateUpdate, the destroys asked for during the frame, and this frame's key presses end.
        public static void Run(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Time.frameCount++;
                Time.time += Time.deltaTime;
                Input.BeginFrame();
                MonoBehaviour[] live = MonoBehaviour.Live.ToArray();
                foreach (MonoBehaviour b in live)
                {
                    if (b.started || !b.Ready) continue;
                    b.started = true;
                    b.Send("Start");
                }
                Each(live, "FixedUpdate");
                Each(live, "Update");
                foreach (MonoBehaviour b in live)
                {
                    foreach (Coroutine c in b.routines.ToArray())
                    {
                        c.Step();
                        if (c.done) b.routines.Remove(c);
                    }
                }
                Each(live, "LateUpdate");
                while (Doomed.Count > 0)
                {
                    Object o = Doomed[0];
                    Doomed.RemoveAt(0);
                    o.DestroyNow();
                }
                Input.EndFrame();
            }
        }

        private static void Each(MonoBehaviour[] live, string message)
        {
            foreach (MonoBehaviour b in live) if (b.started && b.Ready) b.Send(message);
        }

        // GetKeyDown(key) is true during the next frame only.
        public static void PressKey(KeyCode key) { Input.Press(key); }

        // Destroys every object and puts time back to 0 (for tests).
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToArray()) if (go.transform.parentNode == null) go.DestroyNow();
            Doomed.Clear();
            Time.time = 0f;
            Time.frameCount = 0;
            Input.Clear();
            Application.OpenedUrls.Clear();
        }

        internal static void QueueDestroy(Object o)
        {
            if (!Doomed.Contains(o)) Doomed.Add(o);
        }
    }

    public static class Time
    {
        // The game runs at 90 frames a second; game time and unscaled time are the same here.
        public static float deltaTime { get { return 1f / 90f; } }
        public static float unscaledDeltaTime { get { return deltaTime; } }
        public static float time { get; internal set; }
        public static float unscaledTime { get { return time; } }
        public static int frameCount { get; internal set; }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // A running coroutine: a stack of enumerators (nested IEnumerators run inside their parent), resumed once a frame.
    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private float _until;
        private Coroutine _inner;
        private int _frame = -1;
        internal bool done;

        internal Coroutine(IEnumerator routine) { _stack.Push(routine); }

        internal void Step()
        {
            // Once a frame, not before a WaitForSeconds has run out or a yielded coroutine has finished.
            if (done || _frame == Time.frameCount || Time.time < _until || (_inner != null && !_inner.done)) return;
            _frame = Time.frameCount;
            _inner = null;
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    return;
                }
                if (!more) { _stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator) { _stack.Push((IEnumerator)y); continue; }
                WaitForSeconds w = y as WaitForSeconds;
                if (w != null) _until = Time.time + w.seconds;
                _inner = y as Coroutine;
                return;
            }
            done = true;
        }
    }
}

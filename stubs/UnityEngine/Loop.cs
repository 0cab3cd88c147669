// Stand-in for Unity's player loop: Time, the frame step (Start, Update, coroutines, LateUpdate,
// then end-of-frame destruction), coroutines and the yield instructions they wait on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Time moves by a fixed sixtieth of a second each frame, so deltaTime never varies, whereas in
    /// Unity it is the measured frame time.
    /// </summary>
    public static class Time
    {
        public const float Step = 1f / 60f;
        public static float time { get; internal set; }
        public static float deltaTime => Step;
        public static float unscaledDeltaTime => Step;
        public static int frameCount { get; internal set; }
        // Frames are this machine's only clock: each takes its step of real time too.
        public static float realtimeSinceStartup => time;
    }

    // Whoever plays the engine (the start program, a test) calls Step to run frames.
    public static class Frames
    {
        private static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();

        internal static void QueueDestroy(Object obj, float delay) => Doomed.Add((obj, Time.time + delay));

        public static void Step(int count = 1)
        {
            for (int i = 0; i < count; i++) StepOne();
        }

        // Runs frames until the given number of game seconds has passed.
        public static void Run(float seconds) => Step(Mathf.CeilToInt(seconds / Time.Step));

        private static void StepOne()
        {
            Time.frameCount++;
            Time.time += Time.Step;
            MonoBehaviour[] live = MonoBehaviour.Live.ToArray();
            foreach (MonoBehaviour b in live)
                if (!b.started && !b.destroyed && b.isActiveAndEnabled) { b.started = true; b.SendMessage("Start"); }
            foreach (MonoBehaviour b in live)
                if (b.started && !b.destroyed && b.isActiveAndEnabled) b.SendMessage("Update");
            Coroutine.Tick();
            foreach (MonoBehaviour b in live)
                if (b.started && !b.destroyed && b.isActiveAndEnabled) b.SendMessage("LateUpdate");
            foreach (var d in Doomed.Where(d => d.at <= Time.time + 1e-4f).ToArray())
            {
                Doomed.Remove(d);
                Object.DestroyImmediate(d.obj);
            }
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _waiting;
        private int _yieldFrame;
        private float _resumeAt;
        internal bool done;

        private Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _stack.Push(routine); }

        // The first part runs at once, up to its first yield, as in Unity.
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            Running.Add(c);
            c.Advance();
            return c;
        }

        internal void Stop() { done = true; Running.Remove(this); }
        internal static void StopAll(MonoBehaviour owner) { foreach (Coroutine c in Running.Where(c => ReferenceEquals(c._owner, owner)).ToArray()) c.Stop(); }

        internal static void Tick()
        {
            foreach (Coroutine c in Running.ToArray())
            {
                if (c.done) continue;
                if (c._owner.destroyed) { c.Stop(); continue; }
                // A coroutine whose GameObject is inactive only pauses here and resumes once it is
                // active again, whereas Unity stops coroutines when their GameObject is
                // deactivated.
                if (!c._owner.gameObject.activeInHierarchy) continue;
                if (c.Ready()) c.Advance();
            }
        }

        private bool Ready()
        {
            if (Time.frameCount <= _yieldFrame) return false;
            switch (_waiting)
            {
                case WaitForSeconds _: return Time.time + 1e-4f >= _resumeAt;
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        private void Advance()
        {
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Stop(); Debug.LogException(e); return; }
                if (done) return;
                if (!more) { _stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                _waiting = y;
                _yieldFrame = Time.frameCount;
                if (y is WaitForSeconds w) _resumeAt = Time.time + w.seconds;
                return;
            }
            Stop();
        }
    }
}

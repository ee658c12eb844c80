// Stand-in for Unity's player loop, Time, coroutines and Debug. EngineLoop is not a Unity API: it is the one
// frame loop that the Host and the tests call. A frame advances Time, runs Start once, then Update, the
// coroutines, LateUpdate, the render steps (Canvas.willRenderCanvases, then the custom passes), the
// end-of-frame coroutines and the pending destroys. Quit sends OnApplicationQuit, then destroys everything.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal enum Phase { Update, EndOfFrame }

        internal static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        static readonly List<(Object target, float at)> s_pendingDestroys = new List<(Object, float)>();

        /// <summary>Render steps in order; Canvas and the render pipeline add theirs when first used.</summary>
        internal static readonly SortedList<int, Action> RenderSteps = new SortedList<int, Action>();

        /// <summary>Seconds one frame advances the clocks by.</summary>
        public static float FrameSeconds { get; set; } = 1f / 60f;

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        public static void RunSeconds(float seconds) => RunFrames(Math.Max(1, (int)Math.Ceiling(seconds / FrameSeconds)));

        public static void Frame()
        {
            Time.Advance(FrameSeconds);
            foreach (Behaviour b in Ordered())
            {
                if (b.Started || !b.isActiveAndEnabled) continue;
                b.Started = true;
                b.SendMessageToSelf("Start");
            }
            Send("Update");
            StepCoroutines(Phase.Update);
            Send("LateUpdate");
            foreach (Action step in RenderSteps.Values.ToArray())
            {
                try { step(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            StepCoroutines(Phase.EndOfFrame);
            RunPendingDestroys(false);
        }

        /// <summary>Sends OnApplicationQuit to every live behaviour, then destroys every object.</summary>
        public static void Quit()
        {
            foreach (Behaviour b in Ordered())
                if (b.isActiveAndEnabled) b.SendMessageToSelf("OnApplicationQuit");
            RunPendingDestroys(true);
            foreach (GameObject go in GameObject.All.Where(g => g.transform.parent == null).ToArray())
                go.DestroyNow();
        }

        internal static void ScheduleDestroy(Object target, float at) => s_pendingDestroys.Add((target, at));

        static void RunPendingDestroys(bool all)
        {
            foreach (var pending in s_pendingDestroys.ToArray())
            {
                if (!all && pending.at > Time.time) continue;
                s_pendingDestroys.Remove(pending);
                if (!pending.target.Destroyed) pending.target.DestroyNow();
            }
        }

        static Behaviour[] Ordered() =>
            Behaviours.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ToArray();

        static void Send(string message)
        {
            foreach (Behaviour b in Ordered())
                if (b.Started && b.isActiveAndEnabled) b.SendMessageToSelf(message);
        }

        static void StepCoroutines(Phase phase)
        {
            foreach (Behaviour b in Ordered())
                if (b is MonoBehaviour mono && !mono.Destroyed && mono.gameObject.activeInHierarchy)
                    foreach (Coroutine c in mono.Coroutines.ToArray()) c.Step(phase, false);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            // Unity's realtimeSinceStartup follows the wall clock. Here it only moves by the fixed
            // frame step, so WaitForSecondsRealtime finishes after a set number of frames, however
            // long they really take.
            realtimeSinceStartupAsDouble += seconds;
            deltaTime = seconds * timeScale;
            time += deltaTime;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class WaitForSecondsRealtime
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour _owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        object _waiting;
        double _until;
        int _yieldFrame;
        internal readonly IEnumerator Routine;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            Routine = routine;
            _stack.Push(routine);
        }

        /// <summary>Resumes the routine when what it waits on is over, and runs it to its next yield.</summary>
        internal void Step(EngineLoop.Phase phase, bool first)
        {
            if (Done) return;
            if (!first && !Ready(phase)) return;
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (Done) return;
                if (!more) { _stack.Pop(); continue; }
                object current = top.Current;
                if (current is IEnumerator nested) { _stack.Push(nested); continue; }
                Wait(current);
                return;
            }
            Finish();
        }

        void Finish()
        {
            Done = true;
            _owner.Coroutines.Remove(this);
        }

        void Wait(object current)
        {
            _waiting = current;
            _yieldFrame = Time.frameCount;
            if (current is WaitForSeconds s) _until = Time.time + s.Seconds;
            else if (current is WaitForSecondsRealtime r) _until = Time.realtimeSinceStartupAsDouble + r.Seconds;
        }

        bool Ready(EngineLoop.Phase phase)
        {
            if (phase == EngineLoop.Phase.Update && Time.frameCount <= _yieldFrame) return false;
            switch (_waiting)
            {
                case WaitForEndOfFrame _: return phase == EngineLoop.Phase.EndOfFrame;
                case WaitForSeconds _: return phase == EngineLoop.Phase.Update && Time.time >= _until;
                case WaitForSecondsRealtime _: return phase == EngineLoop.Phase.Update && Time.realtimeSinceStartupAsDouble >= _until;
                case Coroutine other: return phase == EngineLoop.Phase.Update && other.Done;
                default: return phase == EngineLoop.Phase.Update;
            }
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Console.WriteLine prints an empty line for a null message, whereas Unity's Debug.Log
        /// prints "Null".
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }
}

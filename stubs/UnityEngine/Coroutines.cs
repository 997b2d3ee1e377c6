// Stand-in for the Unity engine: coroutines, yield instructions and Time.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
        public virtual float progress { get; internal set; }
        /// <summary>
        /// Here the flag is only stored. In Unity, setting it false holds a scene load at 0.9
        /// progress, with isDone false, until it is set back to true.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Func<bool> waitingFor;
        internal bool done;
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            running.Add(co);
            Advance(co);
            return co;
        }

        public static void Stop(Coroutine co)
        {
            if (co == null) return;
            co.done = true;
            running.Remove(co);
        }

        public static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in running.ToArray()) if (co.owner == owner) Stop(co);
        }

        public static void Clear() => running.Clear();

        public static void Tick()
        {
            foreach (var co in running.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { Stop(co); continue; }
                if (co.waitingFor != null && !co.waitingFor()) continue;
                Advance(co);
            }
        }

        /// <summary>Runs the coroutine to its next yield and works out what it waits for.</summary>
        static void Advance(Coroutine co)
        {
            co.waitingFor = null;
            while (!co.done)
            {
                if (co.stack.Count == 0) { Stop(co); return; }
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop(co);
                    return;
                }
                if (!more) { co.stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case null:
                        co.waitingFor = NextFrame();
                        return;
                    case WaitForSeconds w:
                        float until = Time.time + w.seconds;
                        co.waitingFor = () => Time.time >= until;
                        return;
                    case Coroutine other:
                        co.waitingFor = () => other.done;
                        return;
                    case AsyncOperation op:
                        co.waitingFor = () => op.isDone;
                        return;
                    case CustomYieldInstruction custom:
                        co.waitingFor = () => !custom.keepWaiting;
                        return;
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    default:
                        co.waitingFor = NextFrame();
                        return;
                }
            }
        }

        static Func<bool> NextFrame()
        {
            int frame = Time.frameCount;
            return () => Time.frameCount > frame;
        }
    }

    public static class Time
    {
        static float unscaled;
        static double realOffset;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        /// <summary>Real time since start; it also moves on when the engine is stepped faster than real time.</summary>
        public static float realtimeSinceStartup
        {
            get
            {
                double real = Engine.clock.Elapsed.TotalSeconds + realOffset;
                if (real < unscaled) { realOffset += unscaled - real; real = unscaled; }
                return (float)real;
            }
        }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaled += dt;
            unscaledDeltaTime = dt;
            // No cap is put on dt here. Unity limits deltaTime to Time.maximumDeltaTime, which is
            // a third of a second by default.
            deltaTime = dt * timeScale;
            time += deltaTime;
        }

        internal static void Reset()
        {
            time = 0; unscaled = 0; deltaTime = 0; unscaledDeltaTime = 0; timeScale = 1f; frameCount = 0;
            realOffset = -Engine.clock.Elapsed.TotalSeconds;
        }
    }
}

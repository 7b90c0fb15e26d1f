// Stand-in for the Unity engine's frame loop, MonoBehaviour and coroutines: not Unity, only what
// src/ and the example call, written from those callers.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// Runs frames: sets Time, calls Start once and Update every frame on each MonoBehaviour made so
    /// far, then resumes the coroutines whose wait is over.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static Stopwatch clock;

        /// <summary>True while any coroutine has not ended.</summary>
        public static bool Running => coroutines.Count > 0;

        public static void Frame()
        {
            // About 60 frames a second; the first frame is time 0.
            if (clock == null)
            {
                clock = Stopwatch.StartNew();
            }
            else
            {
                Thread.Sleep(1000 / 60);
            }
            float now = (float)clock.Elapsed.TotalSeconds;
            Time.deltaTime = now - Time.time;
            Time.time = now;

            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Call("Start");
                }
                behaviour.Call("Update");
            }
            // Coroutines started during this pass wait for the next frame.
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (coroutine.Ready())
                {
                    coroutine.Step();
                }
            }
        }
    }

    public class MonoBehaviour
    {
        internal bool started;

        public MonoBehaviour()
        {
            Engine.behaviours.Add(this);
        }

        // The engine finds Start and Update by name, private or not.
        internal void Call(string name)
        {
            GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            Engine.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }
    }

    /// <summary>A running routine and what it last yielded.</summary>
    public class Coroutine
    {
        readonly IEnumerator routine;
        float resumeAt;
        internal bool done;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }

        internal void Step()
        {
            if (!routine.MoveNext())
            {
                done = true;
                Engine.coroutines.Remove(this);
            }
            else if (routine.Current is WaitForSeconds wait)
            {
                resumeAt = Time.time + wait.seconds;
            }
        }

        internal bool Ready()
        {
            switch (routine.Current)
            {
                case WaitForSeconds _: return Time.time >= resumeAt;
                case AsyncOperation operation: return operation.isDone;
                case Coroutine coroutine: return coroutine.done;
                default: return true;
            }
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>Work on a background task; done once the task has ended.</summary>
    public class AsyncOperation
    {
        readonly Task task;

        internal AsyncOperation(Task task)
        {
            this.task = task;
        }

        public bool isDone => task.IsCompleted;
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
    }
}

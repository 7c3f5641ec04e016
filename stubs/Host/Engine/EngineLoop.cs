/*
 * Stand-in for the Unity player loop, headless: Boot calls the [RuntimeInitializeOnLoadMethod]
 * methods of the QuavaNex* assemblies, and each RunFrame runs, in order, the Start of behaviours
 * added before the frame, the coroutines that are due, the actions posted from other threads, the
 * Frame event (the UI panels' scheduler and layout), the coroutines waiting for the end of the
 * frame, the deferred Destroys, and a requested quit (OnApplicationQuit, then the process ends
 * with the code given to Application.Quit). Also the yield instructions the coroutines hand it.
 * An exception thrown by any piece of frame work is logged and the frame goes on.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The frame loop the player drives.</summary>
    public static class EngineLoop
    {
        /// <summary>A running coroutine: its stack of nested enumerators and what it waits for.</summary>
        sealed class Routine
        {
            public MonoBehaviour Owner;
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public object Wait;
            public float ResumeAt;
            public int SteppedFrame;
        }

        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        static readonly List<MonoBehaviour> starting = new List<MonoBehaviour>();
        static readonly List<Routine> routines = new List<Routine>();
        static readonly List<Object> dying = new List<Object>();
        static int? quitCode;

        /// <summary>Raised once per frame on the main thread, after Start, coroutines and posted
        /// actions, before the end-of-frame work.</summary>
        public static event Action Frame;

        /// <summary>The command-line arguments given to Boot.</summary>
        public static string[] Args { get; private set; } = new string[0];

        /// <summary>The number of frames run so far.</summary>
        public static int FrameCount { get; private set; }

        /// <summary>Runs <paramref name="action"/> on the main thread at the next frame; callable
        /// from any thread.</summary>
        public static void Post(Action action) => posted.Enqueue(action);

        /// <summary>Records the arguments, then calls every [RuntimeInitializeOnLoadMethod] static
        /// method of the loaded assemblies named QuavaNex* (those beside this program are loaded
        /// first).</summary>
        public static void Boot(string[] args)
        {
            Args = args ?? new string[0];
            // Time's clock starts on first use, so start-up is its zero.
            _ = Time.realtimeSinceStartup;
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "QuavaNex*.dll"))
            {
                // A file that is not one of the program's own assemblies (not in its deps) is left out.
                try { Assembly.Load(new AssemblyName(Path.GetFileNameWithoutExtension(file))); }
                catch (Exception ex) when (ex is FileNotFoundException || ex is FileLoadException || ex is BadImageFormatException) { }
            }
            var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name.StartsWith("QuavaNex", StringComparison.Ordinal))
                .OrderBy(a => a.GetName().Name, StringComparer.Ordinal);
            foreach (var assembly in assemblies)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() == null || method.GetParameters().Length != 0) continue;
                        Guard(() =>
                        {
                            try { method.Invoke(null, null); }
                            catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
                        });
                    }
            }
        }

        /// <summary>Runs one frame.</summary>
        public static void RunFrame()
        {
            FrameCount++;
            var toStart = starting.ToArray();
            starting.Clear();
            foreach (var behaviour in toStart)
            {
                if (behaviour == null) continue;
                Guard(() =>
                {
                    if (behaviour.CallMessage("Start") is IEnumerator routine) StartRoutine(behaviour, routine);
                });
            }
            Resume(endOfFrame: false);
            for (int count = posted.Count; count > 0 && posted.TryDequeue(out var action); count--) Guard(action);
            var frame = Frame;
            if (frame != null)
                foreach (Action handler in frame.GetInvocationList()) Guard(handler);
            Resume(endOfFrame: true);
            var toDestroy = dying.ToArray();
            dying.Clear();
            foreach (var obj in toDestroy) obj.DestroyNow();
            if (quitCode.HasValue) Exit(quitCode.Value);
        }

        /// <summary>Runs Awake of a behaviour just added, and queues its Start for the next frame.</summary>
        internal static void Added(MonoBehaviour behaviour)
        {
            Guard(() => behaviour.CallMessage("Awake"));
            starting.Add(behaviour);
        }

        /// <summary>Queues an object to be destroyed at the end of the frame.</summary>
        internal static void DestroyLater(Object obj)
        {
            if (!dying.Contains(obj)) dying.Add(obj);
        }

        /// <summary>Asks for the process to end with <paramref name="code"/> at the end of the frame.</summary>
        internal static void RequestQuit(int code)
        {
            if (!quitCode.HasValue) quitCode = code;
        }

        /// <summary>Starts a coroutine: it runs at once up to its first yield.</summary>
        static void StartRoutine(MonoBehaviour owner, IEnumerator enumerator)
        {
            var routine = new Routine { Owner = owner };
            routine.Stack.Push(enumerator);
            if (Advance(routine)) routines.Add(routine);
        }

        /// <summary>Resumes the coroutines that are due in this phase of the frame.</summary>
        static void Resume(bool endOfFrame)
        {
            foreach (var routine in routines.ToArray())
            {
                if (routine.Owner == null) { routines.Remove(routine); continue; }
                if ((routine.Wait is WaitForEndOfFrame) != endOfFrame) continue;
                if (!endOfFrame && routine.SteppedFrame == FrameCount) continue;
                if (routine.Wait is WaitForSeconds && Time.realtimeSinceStartup < routine.ResumeAt) continue;
                if (!Advance(routine)) routines.Remove(routine);
            }
        }

        /// <summary>Runs a coroutine to its next yield; a yielded IEnumerator runs nested in its
        /// place. False when it has finished or thrown.</summary>
        static bool Advance(Routine routine)
        {
            routine.SteppedFrame = FrameCount;
            try
            {
                while (true)
                {
                    var top = routine.Stack.Peek();
                    if (!top.MoveNext())
                    {
                        routine.Stack.Pop();
                        if (routine.Stack.Count == 0) return false;
                        continue;
                    }
                    var yielded = top.Current;
                    if (yielded is IEnumerator nested) { routine.Stack.Push(nested); continue; }
                    routine.Wait = yielded;
                    if (yielded is WaitForSeconds wait) routine.ResumeAt = Time.realtimeSinceStartup + wait.seconds;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return false;
            }
        }

        /// <summary>Calls OnApplicationQuit of every live behaviour and ends the process.</summary>
        static void Exit(int code)
        {
            foreach (var go in GameObject.Live.ToArray())
                foreach (var component in go.components.ToArray())
                    if (component is MonoBehaviour behaviour && behaviour != null)
                        Guard(() => behaviour.CallMessage("OnApplicationQuit"));
            Console.Out.Flush();
            Console.Error.Flush();
            Environment.Exit(code);
        }

        /// <summary>Runs a piece of frame work; an exception is logged and the frame goes on.</summary>
        static void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }

    /// <summary>The base of what a coroutine may yield to the engine.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>Resumes a coroutine after the given number of seconds.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        /// <summary>The wait in seconds.</summary>
        internal readonly float seconds;

        /// <summary>Waits <paramref name="seconds"/> seconds.</summary>
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>Resumes a coroutine at the end of the frame, after the panels' work.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>A wait written as an enumerator: MoveNext is keepWaiting, Current is null.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        /// <summary>True while the coroutine must keep waiting.</summary>
        public abstract bool keepWaiting { get; }

        /// <summary>Always null: the coroutine waits a frame between checks.</summary>
        public object Current => null;

        /// <summary>Whether to keep waiting.</summary>
        public bool MoveNext() => keepWaiting;

        /// <summary>Does nothing.</summary>
        public void Reset()
        {
        }
    }

    /// <summary>Waits the given real seconds, counted from the first check.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float waitTime;
        float waitUntil = -1f;

        /// <summary>Waits <paramref name="time"/> real seconds.</summary>
        public WaitForSecondsRealtime(float time) => waitTime = time;

        /// <summary>True until the time has passed; then the wait can be used again.</summary>
        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0f) waitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < waitUntil;
                if (!wait) waitUntil = -1f;
                return wait;
            }
        }
    }

    /// <summary>Work that finishes later; completion is reported on the main thread.</summary>
    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> onCompleted;

        /// <summary>True once the work has finished (set on the main thread).</summary>
        public bool isDone { get; private set; }

        /// <summary>Raised on the main thread when the work finishes; a handler added after that
        /// runs at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) value(this);
                else onCompleted += value;
            }
            remove => onCompleted -= value;
        }

        /// <summary>Marks the operation done and raises completed; call on the main thread.</summary>
        internal void Complete()
        {
            isDone = true;
            var handlers = onCompleted;
            onCompleted = null;
            handlers?.Invoke(this);
        }
    }
}

// A stand-in for the Unity engine, not a rebuild of it: the player loop that sends the messages and runs the
// coroutines, and the engine's services, with only the members that src/ and example/ call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// The engine's state, driven by the host: it starts a new scene and runs one frame when asked.
    /// </summary>
    public static class PlayerLoop
    {
        static List<(IEnumerator routine, int frame, Func<bool> ready)> coroutines = new List<(IEnumerator, int, Func<bool>)>();
        static int frameCount;

        /// <summary>
        /// Set by Application.Quit: the host ends its loop.
        /// </summary>
        public static bool quit { get; internal set; }

        public static void NewScene()
        {
            GameObject.all.Clear();
            coroutines.Clear();
            frameCount = 0;
            Time.time = 0f;
            quit = false;
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }

        /// <summary>
        /// Awake and Start for the behaviours that became active, Update on every active one, then the
        /// coroutines whose wait is over. The keys are down in this frame only.
        /// </summary>
        public static void Frame(float deltaTime, params KeyCode[] keysDown)
        {
            frameCount++;
            Time.time += deltaTime;
            Input.keysDown = keysDown;
            List<MonoBehaviour> pending;
            while ((pending = Behaviours().Where(b => !b.started).ToList()).Count > 0)
            {
                foreach (var behaviour in pending.Where(b => !b.awake))
                {
                    behaviour.awake = true;
                    Send(behaviour, "Awake");
                }
                foreach (var behaviour in pending)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
            }
            foreach (var behaviour in Behaviours())
            {
                Send(behaviour, "Update");
            }
            foreach (var waiting in coroutines.Where(c => c.frame < frameCount && c.ready()).ToList())
            {
                coroutines.Remove(waiting);
                Step(waiting.routine);
            }
        }

        /// <summary>
        /// Runs a coroutine to its next yield and keeps it until what it yielded is ready: null the next frame,
        /// WaitForSeconds after that much engine time, an operation once it is done.
        /// </summary>
        internal static void Step(IEnumerator routine)
        {
            try
            {
                if (!routine.MoveNext())
                {
                    return;
                }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return;
            }
            var operation = routine.Current as AsyncOperation;
            var until = Time.time + ((routine.Current as WaitForSeconds)?.seconds ?? 0f);
            coroutines.Add((routine, frameCount, () => operation?.isDone ?? Time.time >= until));
        }

        internal static void Send(MonoBehaviour behaviour, string message, params object[] args)
        {
            var method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
            {
                Run(() => method.Invoke(behaviour, args));
            }
        }

        /// <summary>
        /// Runs a message or a listener as the engine does: an exception is logged and ends only that call.
        /// </summary>
        public static void Run(Action call)
        {
            try
            {
                call();
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        static List<MonoBehaviour> Behaviours()
        {
            return GameObject.ActiveComponents<MonoBehaviour>().ToList();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public enum KeyCode
    {
        Space,
        Escape,
        Alpha1,
        Alpha2,
        Alpha3,
        Alpha4,
        A,
        H,
        Q,
        S,
        W,
        X,
        Z,
        F1
    }

    public static class Input
    {
        internal static KeyCode[] keysDown = new KeyCode[0];

        public static bool GetKeyDown(KeyCode key)
        {
            return keysDown.Contains(key);
        }
    }

    public enum RuntimePlatform
    {
        WindowsEditor,
        WindowsPlayer,
        WebGLPlayer
    }

    public static class Application
    {
        /// <summary>
        /// Set by the start.
        /// </summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;

        public static void Quit()
        {
            PlayerLoop.quit = true;
        }
    }

    public static class Screen
    {
        public static int width { get; private set; }
        public static int height { get; private set; }
        public static bool fullScreen { get; private set; }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    public enum CursorMode
    {
        Auto,
        ForceSoftware
    }

    public static class Cursor
    {
        /// <summary>
        /// The texture last given, null for the system cursor.
        /// </summary>
        public static Texture2D texture { get; private set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            Cursor.texture = texture;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine(exception.GetType().Name + ": " + exception.Message + Environment.NewLine + exception.StackTrace);
        }
    }

    public static class Random
    {
        static System.Random random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive)
        {
            return random.Next(minInclusive, maxExclusive);
        }
    }

    public class WaitForSeconds
    {
        internal float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class AsyncOperation
    {
        internal Task task;

        public bool isDone
        {
            get { return task.IsCompleted; }
        }
    }

    public class Animator : Component
    {
        /// <summary>
        /// The state last played; the host clears it once it has shown it.
        /// </summary>
        public string playedState { get; set; }

        public void Play(string stateName)
        {
            playedState = stateName;
        }
    }
}

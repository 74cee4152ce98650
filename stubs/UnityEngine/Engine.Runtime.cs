// Stand-in for UnityEngine (engine): Time, Screen, Cursor, Application and Debug as the frame loop keeps them.
using System;

namespace UnityEngine
{
    public static class Time
    {
        static float _timeScale = 1f;

        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static float time { get; private set; }

        public static float unscaledTime { get; private set; }

        public static int frameCount { get; private set; }

        public static float timeScale { get => _timeScale; set => _timeScale = Math.Max(0f, value); }

        internal static void Advance(float dt)
        {
            dt = Math.Max(0f, dt);
            unscaledDeltaTime = dt;
            deltaTime = dt * _timeScale;
            unscaledTime += dt;
            time += deltaTime;
            frameCount++;
        }

        internal static void ResetTime()
        {
            deltaTime = unscaledDeltaTime = time = unscaledTime = 0f;
            frameCount = 0;
            _timeScale = 1f;
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;

        public static int height { get; private set; } = 1080;

        public static void HostSetSize(int w, int h)
        {
            width = Math.Max(1, w);
            height = Math.Max(1, h);
        }

        internal static void ResetSize() => HostSetSize(1920, 1080);
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        /// <summary>
        /// Setting visible or lockState only stores the value in this stub, unlike Unity, which
        /// shows, hides or locks the cursor.
        /// </summary>
        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; }
    }

    public static class Application
    {
        /// <summary>
        /// Always true in this stub, unlike Unity, which reports whether the player window has
        /// focus.
        /// </summary>
        public static bool isFocused => true;
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);

        internal static void LogException(Exception exception) => System.Console.Error.WriteLine("Exception: " + exception);
    }
}

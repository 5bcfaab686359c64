// Stand-in for the Unity engine: only the UnityEngine types and members that the game calls,
// written for this project so that it builds and runs without the engine.
using System;

namespace UnityEngine {

    public struct Vector2Int {
        public int x;
        public int y;

        public void Set(int x, int y) {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector2 {
        public float x;
        public float y;

        public Vector2(float x, float y) {
            this.x = x;
            this.y = y;
        }
    }

    public static class Mathf {
        /// <summary>
        /// A half rounds to the even number: -67.5 gives -68 and 0.5 gives 0.
        /// </summary>
        public static int RoundToInt(float f) {
            return (int)Math.Round(f, MidpointRounding.ToEven);
        }

        public static int Clamp(int value, int min, int max) {
            return Math.Clamp(value, min, max);
        }

        public static int Abs(int value) {
            return Math.Abs(value);
        }

        public static int Max(int a, int b) {
            return Math.Max(a, b);
        }

        /// <summary>
        /// 1 for 0 and above, else -1.
        /// </summary>
        public static float Sign(float f) {
            return f >= 0 ? 1 : -1;
        }

        public static int FloorToInt(float f) {
            return (int)Math.Floor(f);
        }

        public static int CeilToInt(float f) {
            return (int)Math.Ceiling(f);
        }
    }

    public static class Random {
        static System.Random random = new System.Random();

        /// <summary>
        /// Seeds the generator so that a run can be repeated.
        /// </summary>
        public static void InitState(int seed) {
            random = new System.Random(seed);
        }

        /// <summary>
        /// A float from 0 to 1.
        /// </summary>
        public static float value => (float)random.NextDouble();

        /// <summary>
        /// An int from min to max, max excluded.
        /// </summary>
        public static int Range(int min, int max) {
            return random.Next(min, max);
        }
    }

    public static class Debug {
        public static void Log(object message) {
            Console.Error.WriteLine(message);
        }
    }
}

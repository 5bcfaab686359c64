// Stand-in for the fantasy-console host that loads the game and calls it: only the members that
// the game calls, plus Start and Tick for the program that plays the host's part. It draws no
// pixels and plays no sound. The FrameBuffer keeps the draw calls of the current tick as text,
// one call a line, and GameCode.calls keeps the Music, Sfx and Track calls in the order made.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using UnityEngine;

namespace Meldator.NeoRetroBox {

    public class GameParameters {
    }

    public class GameContent {
        public int resolutionWidth;
        public int resolutionHeight;
        /// <summary>
        /// The tile map, by cell, as MSet writes it.
        /// </summary>
        public readonly Dictionary<(int x, int y), int> map = new Dictionary<(int x, int y), int>();
    }

    public class FrameBuffer {
        /// <summary>
        /// The draw calls of the current tick: the method's name, then its arguments in call order.
        /// </summary>
        public readonly List<string> lines = new List<string>();
    }

    public abstract class GameData<T> where T : GameCode {
        public GameContent content;
        public FrameBuffer frameBuffer;

        protected abstract T CreateInstance(GameParameters gameParameters);

        public T Instantiate(GameParameters gameParameters) {
            return CreateInstance(gameParameters);
        }
    }

    public class GameInput {
        /// <summary>
        /// In fractions of the screen: 0.5, 0.5 is its centre.
        /// </summary>
        public Vector2 cursor;
        /// <summary>
        /// Each axis from -1 to 1; a positive y is up.
        /// </summary>
        public Vector2 joystick;
        public bool cursorPrimaryButton;
    }

    public abstract class GameCode {
        protected readonly GameContent gameContent;
        protected readonly FrameBuffer frameBuffer;
        public readonly GameInput input = new GameInput();
        /// <summary>
        /// The Music, Sfx and Track calls in the order made, kept until the host clears them.
        /// </summary>
        public readonly List<string> calls = new List<string>();

        protected int frame;
        protected int level;

        int music = -1;
        int cameraX;
        int cameraY;

        protected GameCode(GameParameters gameParameters, GameContent gameContent, FrameBuffer frameBuffer) {
            this.gameContent = gameContent;
            this.frameBuffer = frameBuffer;
        }

        #region Host calls
        public void Start() {
            Initialize();
        }

        public void Tick() {
            frameBuffer.lines.Clear();
            Update();
            Draw();
            frame++;
        }
        #endregion

        #region Lifecycle
        protected virtual void Initialize() {
        }

        protected virtual void Reset() {
            frame = 0;
        }

        protected virtual void OnStartGame() {
        }

        protected virtual void OnStopGame() {
        }

        protected virtual void Update() {
        }

        protected virtual void Draw() {
        }

        protected void StartGame() {
            OnStartGame();
        }
        #endregion

        #region Audio, Analytics
        /// <summary>
        /// The game asks for its music every tick; only a change of track is kept.
        /// </summary>
        protected void Music(int track) {
            if (track != music) {
                music = track;
                calls.Add($"Music {track}");
            }
        }

        protected void Sfx(int sound) {
            calls.Add($"Sfx {sound}");
        }

        protected void Track(string eventName, Dictionary<string, object> parameters = null) {
            var words = new List<string> { "Track", eventName };
            if (parameters != null) {
                words.AddRange(parameters.Select(p => p.Key + "=" + Format(p.Value)));
            }
            calls.Add(string.Join(" ", words));
        }
        #endregion

        #region Drawing
        protected void Cls(int color) {
            frameBuffer.lines.Clear();
            Record("Cls", color);
        }

        protected void Print(string text, int x, int y, int color, int font) {
            Record("Print", text, x - cameraX, y - cameraY, color, font);
        }

        protected void PrintO(string text, int x, int y, int color, int outlineColor, int font) {
            Record("PrintO", text, x - cameraX, y - cameraY, color, outlineColor, font);
        }

        protected void Camera(int x, int y) {
            cameraX = x;
            cameraY = y;
            Record("Camera", x, y);
        }

        protected void Camera() {
            cameraX = 0;
            cameraY = 0;
            Record("Camera");
        }

        protected void SSpr(int x, float y, int spriteX, int spriteY, int width, int height) {
            Record("SSpr", x - cameraX, y - cameraY, spriteX, spriteY, width, height);
        }

        protected void Spr(int sprite, int x, int y) {
            Record("Spr", sprite, x - cameraX, y - cameraY);
        }

        protected void Spr(int sprite, int x, int y, bool flipX, bool flipY) {
            Record("Spr", sprite, x - cameraX, y - cameraY, flipX, flipY);
        }

        protected void Spr(int sprite, int x, int y, int width, int height) {
            Record("Spr", sprite, x - cameraX, y - cameraY, width, height);
        }

        protected void Spr(int sprite, int x, int y, int width, int height, bool flipX, bool flipY) {
            Record("Spr", sprite, x - cameraX, y - cameraY, width, height, flipX, flipY);
        }

        protected void Line(int x0, int y0, int x1, int y1, int color) {
            Record("Line", x0 - cameraX, y0 - cameraY, x1 - cameraX, y1 - cameraY, color);
        }

        protected void BatchCollectAndExecuteSpr(int sprite) {
            Record("BatchCollectAndExecuteSpr", sprite);
        }

        protected void MSet(int x, int y, int tile) {
            gameContent.map[(x, y)] = tile;
            Record("MSet", x, y, tile);
        }

        void Record(string name, params object[] arguments) {
            frameBuffer.lines.Add(string.Join(" ", arguments.Select(Format).Prepend(name)));
        }

        static string Format(object argument) {
            switch (argument) {
                case string text:
                    return "\"" + text.Replace("\n", "\\n") + "\"";
                case bool flag:
                    return flag ? "true" : "false";
                default:
                    return Convert.ToString(argument, CultureInfo.InvariantCulture);
            }
        }
        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using Xunit;

namespace Meldator.NeoRetroBox.Hookshot.Tests {

    /// <summary>
    /// Runs the game as the host does (HookshotGameData, the instance it gives, start, ticks with
    /// input) and plays it from what the frame buffer shows: it steers the hook to the nearest fish,
    /// reels it up, and fires at an enemy on the screen. A helper, not a subject of tests.
    /// </summary>
    sealed class Player {
        public static readonly int[] FISH = { 49, 50, 51, 64, 65, 83 };
        public static readonly int[] ENEMIES = { 52, 54, 68, 56 };

        readonly HookshotGameData data;
        readonly HookshotGameCode game;
        /// <summary>
        /// Every Music, Sfx and Track call made so far.
        /// </summary>
        public readonly List<string> calls = new List<string>();

        public Player(int seed) {
            UnityEngine.Random.InitState(seed);
            data = new HookshotGameData {
                content = new GameContent { resolutionWidth = 128, resolutionHeight = 128 },
                frameBuffer = new FrameBuffer()
            };
            game = data.Instantiate(new GameParameters());
            game.Start();
        }

        public List<string> Lines => data.frameBuffer.lines;

        public bool Shows(string text) => Lines.Any(l => l.Contains(text));

        public void Tick(int count = 1, float jx = 0, float jy = 0, bool fire = false, float cx = .5f, float cy = .5f) {
            game.input.joystick = new Vector2(jx, jy);
            game.input.cursor = new Vector2(cx, cy);
            game.input.cursorPrimaryButton = fire;
            for (int i = 0; i < count; i++) {
                game.Tick();
                calls.AddRange(game.calls);
                game.calls.Clear();
            }
        }

        /// <summary>
        /// Boots, fires on the title and waits through the pan and the level banner: the last tick
        /// draws the play screen.
        /// </summary>
        public Player StartGame() {
            Tick(17);
            Tick(fire: true);
            Tick(46 + 61);
            return this;
        }

        public List<(int id, int x, int y)> Sprites(params int[] ids) {
            return Lines.Select(l => l.Split(' '))
                .Where(w => w[0] == "Spr" && ids.Contains(int.Parse(w[1])))
                .Select(w => (int.Parse(w[1]), int.Parse(w[2]), int.Parse(w[3])))
                .ToList();
        }

        /// <summary>
        /// The hook's centre, from its sprite drawn at rest (1 px below the centre, 4 px up-left).
        /// </summary>
        public (int x, int y) Hook {
            get {
                var hook = Sprites(43).Single();
                return (hook.x + 4, hook.y + 3);
            }
        }

        /// <summary>
        /// The fish drawn 8 px left of and 6 px above the hook, if any.
        /// </summary>
        public (int id, int x, int y)? HookedFish {
            get {
                if (Sprites(43).Count == 0) {
                    return null;
                }
                var hook = Hook;
                return Sprites(FISH).Cast<(int id, int x, int y)?>()
                    .FirstOrDefault(f => f.Value.x == hook.x - 8 && Math.Abs(f.Value.y - (hook.y - 6)) <= 1);
            }
        }

        public int Score => int.Parse(Lines.Single(l => l.StartsWith("PrintO \"SCORE:")).Substring(14, 4));

        public int Lost => int.Parse(Lines.Single(l => l.StartsWith("PrintO \"LOST:")).Substring(13, 2));

        /// <summary>
        /// An enemy of the given sprites with a fish in its grip, if any.
        /// </summary>
        public (int id, int x, int y)? Carrier(params int[] ids) {
            var fishes = Sprites(FISH);
            return Sprites(ids).Cast<(int id, int x, int y)?>()
                .FirstOrDefault(e => fishes.Any(f => f.x == e.Value.x + 4 && Math.Abs(f.y - (e.Value.y + 4)) <= 1));
        }

        /// <summary>
        /// Takes the hook to the top-left corner, out of the fishes' way, and waits there until the
        /// game is lost.
        /// </summary>
        public void LoseAllFish() {
            int lost = calls.Count(c => c == "Track lose");
            Tick(150, jx: -1, jy: 1);
            for (int i = 0; calls.Count(c => c == "Track lose") == lost; i++) {
                Assert.True(i < 20000, "the game was not lost");
                Tick();
            }
        }

        /// <summary>
        /// Whether the hook's box meets the kelp whose top tile is drawn at (x, y).
        /// </summary>
        public bool InKelp(int x, int y) {
            return Sprites(37).Any(k => x > k.x - 4 && x < k.x + 12 && y > k.y - 4);
        }

        /// <summary>
        /// One tick of play.
        /// </summary>
        public void PlayTick(bool shoot = true) {
            if (Sprites(43).Count == 0) {
                Tick();
                return;
            }
            var hook = Hook;
            float jx = 0, jy = 1;
            if (HookedFish == null && !InKelp(hook.x, hook.y)) {
                var fishes = Sprites(FISH).Where(f => f.x > -4 && f.x < 124 && !InKelp(f.x + 4, f.y + 4)).ToList();
                if (fishes.Count > 0) {
                    var target = fishes.OrderBy(f => Math.Abs(f.x + 4 - hook.x) + Math.Abs(f.y + 4 - hook.y)).First();
                    jx = Math.Sign(target.x + 4 - hook.x);
                    jy = -Math.Sign(target.y + 4 - hook.y);
                }
                else {
                    jy = 0;
                }
            }

            var bubbles = Sprites(62);
            var enemy = Sprites(ENEMIES).Where(e => !bubbles.Any(b => b.x == e.x && b.y == e.y - (e.id == 56 ? 0 : 4)))
                .Cast<(int id, int x, int y)?>().FirstOrDefault();
            if (shoot && enemy != null && Sprites(48).Count > 0) {
                int ey = enemy.Value.y + (enemy.Value.id == 56 ? 8 : 4);
                Tick(jx: jx, jy: jy, fire: true, cx: (enemy.Value.x + 8) / 128f, cy: ey / 128f);
            }
            else {
                Tick(jx: jx, jy: jy);
            }
        }

        /// <summary>
        /// Plays until done holds; fails past the given number of ticks.
        /// </summary>
        public void PlayUntil(Func<bool> done, int limit = 20000, bool shoot = true) {
            for (int i = 0; !done(); i++) {
                Assert.True(i < limit, $"not done after {limit} ticks");
                PlayTick(shoot);
            }
        }
    }
}

/*
 * Drives the game through Player one tick at a time with stick, aim and fire inputs, and checks
 * each job against what a tick draws (Lines, Sprites, Shows) and against calls, which the asserts
 * expect to hold only the Music, Sfx and Track entries made so far. StartGame, PlayUntil, PlayTick
 * and LoseAllFish chain ticks to reach a state. Every open-ended loop asserts a tick cap, so a
 * broken rule fails the test instead of hanging it. The assembly attribute makes xUnit run the
 * tests one after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Meldator.NeoRetroBox.Hookshot.Tests {

    /// <summary>
    /// One test a job of shared/JOBS.md, each run as the host runs the game.
    /// </summary>
    public class JobTests {
        [Fact]
        public void BootShowsTheBootScreenThenTheTitle() {
            // The first tick draws the boot screen. The screen still clears with 0 after 16 ticks,
            // and the 17th tick is the first to clear with 21 and show the title.
            var p = new Player(1);
            p.Tick();
            Assert.Equal(new[] { "Cls 0", "Print \"REZ\\nBOX\" 52 56 3 1" }, p.Lines);
            p.Tick(15);
            Assert.Equal("Cls 0", p.Lines[0]);
            p.Tick();
            Assert.Equal("Cls 21", p.Lines[0]);
            Assert.True(p.Shows("SHOOT TO START"));
        }

        [Fact]
        public void AttractLoopAlternatesTitleAndHighScores() {
            // 17 ticks reach the title. At 37 the prompt is gone and sprite 48 is drawn, and at
            // 107 the prompt is back. Tick 108 is the first of the high-score page, which still
            // shows at 168 and gives way to the title at 169.
            var p = new Player(1);
            p.Tick(17);
            Assert.Equal("Cls 21", p.Lines[0]);
            Assert.Contains("Camera 0 -90", p.Lines);
            Assert.Contains("SSpr 0 48 0 64 128 16", p.Lines);
            Assert.Contains("Print \"SHOOT TO START\" 8 72 3 1", p.Lines);
            p.Tick(20);
            Assert.False(p.Shows("SHOOT TO START"));
            Assert.Contains("Spr 48 60 60 false false", p.Lines);
            p.Tick(70);
            Assert.True(p.Shows("SHOOT TO START"));
            p.Tick();
            Assert.Contains("Print \"NEW HIGH SCORE\" 8 52 3 1", p.Lines);
            Assert.Contains("Print \"SCORE: 0000\" 20 68 3 1", p.Lines);
            p.Tick(60);
            Assert.True(p.Shows("HIGH SCORE"));
            p.Tick();
            Assert.True(p.Shows("SHOOT TO START"));
            // The whole attract loop makes a single music call and no other calls.
            Assert.Equal(new[] { "Music 0" }, p.calls);
        }

        /// <summary>
        /// The two cases are the first tick of the title (17) and the first tick of the high-score
        /// page (108), as traced in the attract test.
        /// </summary>
        [Theory]
        [InlineData(17)]
        [InlineData(108)]
        public void FiringOnTheTitleOrHighScoresStartsAGame(int ticksBeforeFiring) {
            var p = new Player(1);
            p.Tick(ticksBeforeFiring);
            p.Tick(fire: true);
            Assert.Equal(new[] { "Music 0", "Sfx 20" }, p.calls);
            // The camera pans to -50 thirty ticks after firing and to 0 fifteen ticks later, and
            // the level card follows on the next tick.
            p.Tick(30);
            Assert.Contains("Camera 0 -50", p.Lines);
            p.Tick(15);
            Assert.Contains("Camera 0 0", p.Lines);
            p.Tick();
            Assert.Contains("Print \"LEVEL 1\" 36 56 3 1", p.Lines);
            Assert.Contains("Print \"CAPTURE 5 FISH\" 8 72 3 1", p.Lines);
            // The card lasts 61 ticks. Only when it goes are the level-up track and music 1 called
            // and the score and lost counters drawn.
            p.Tick(60);
            Assert.True(p.Shows("CAPTURE 5 FISH"));
            p.Tick();
            Assert.Equal(new[] { "Music 0", "Sfx 20", "Track levelUp gameLevel=1", "Music 1" }, p.calls);
            Assert.Contains("PrintO \"SCORE:0000\" 2 2 3 0 0", p.Lines);
            Assert.Contains("PrintO \"LOST:00/10\" 87 2 3 0 0", p.Lines);
        }

        [Fact]
        public void TheHookMovesAPixelATickWithinTheEdgesAndTheLineTrails() {
            // StartGame leaves the hook at the centre, (64, 64).
            var p = new Player(1).StartGame();
            Assert.Equal((64, 64), p.Hook);
            p.Tick(jx: 1);
            Assert.Equal((65, 64), p.Hook);
            // A stick y of 1 lowers the hook's y by one, so pushing up moves the hook up the
            // screen.
            p.Tick(jy: 1);
            Assert.Equal((65, 63), p.Hook);
            // From (65, 63), 130 ticks left and up would pass both edges, so x stops at 4 and y at
            // 12. The line runs from 12 px above the hook, (4, 0), to just over the top at (8,
            // -1), its top end trailing 4 px behind the motion.
            p.Tick(130, jx: -1, jy: 1);
            Assert.Equal((4, 12), p.Hook);
            Assert.Contains("Line 4 0 8 -1 22", p.Lines);
            // The mirrored run stops at (124, 112), the other two edges, and the line's top end
            // now trails at x 120.
            p.Tick(130, jx: 1, jy: -1);
            Assert.Equal((124, 112), p.Hook);
            Assert.Contains("Line 124 100 120 -1 22", p.Lines);
        }

        [Fact]
        public void CaughtFishScoreTheirPoints() {
            // Points per fish sprite id, used to add up the expected score one catch at a time.
            var points = new Dictionary<int, int> { { 49, 50 }, { 50, 100 }, { 51, 250 }, { 64, 1000 }, { 65, 2000 }, { 83, 5000 } };
            var p = new Player(1).StartGame();
            // Sfx 10 is the latest call once a fish hangs on the hook.
            p.PlayUntil(() => p.HookedFish != null);
            var fish = p.HookedFish.Value;
            Assert.Equal("Sfx 10", p.calls.Last());
            // A catch plays Sfx 11. By then the hook is above y 18, and the fish is no longer
            // drawn at hook.x - 8, the x at which a hooked fish hangs.
            p.PlayUntil(() => p.calls.Contains("Sfx 11"));
            Assert.True(p.Hook.y < 18);
            Assert.DoesNotContain(p.Sprites(Player.FISH), f => f.id == fish.id && f.x == p.Hook.x - 8);
            Assert.Equal(points[fish.id], p.Score);

            // From the first catch on, each tick that raises the Sfx 11 count adds the points of
            // the fish hooked before that tick. Reaching level 4 takes fewer than 20000 ticks.
            int expected = p.Score;
            var kinds = new HashSet<int>();
            for (int i = 0; !p.calls.Contains("Track levelUp gameLevel=4"); i++) {
                Assert.True(i < 20000);
                int caught = p.calls.Count(c => c == "Sfx 11");
                var hooked = p.HookedFish;
                p.PlayTick();
                if (p.calls.Count(c => c == "Sfx 11") > caught) {
                    expected += points[hooked.Value.id];
                    kinds.Add(hooked.Value.id);
                }
            }
            // The score is read only once sprite 43 is drawn again after the level-4 change.
            p.PlayUntil(() => p.Sprites(43).Count > 0);
            Assert.Equal(expected, p.Score);
            // Every kind caught before level 4 is among ids 49, 50, 51 and 64, so in this run no
            // 65 or 83 is caught.
            Assert.Superset(new HashSet<int> { 49, 50, 51, 64 }, kinds);
        }

        [Fact]
        public void FishThatSwimOffAreLostAndTheTenthEndsTheGame() {
            var p = new Player(4).StartGame();
            // Sixty ticks left and up park the hook in the corner at (4, 12) for the rest of the
            // test.
            p.Tick(60, jx: -1, jy: 1);
            // Each of the first nine escapes plays Sfx 12, raises Lost to its count and draws
            // sprite 42. Each escape must come within 2000 ticks.
            for (int lost = 1; lost < 10; lost++) {
                int ticks = 0;
                while (p.calls.Count(c => c == "Sfx 12") < lost) {
                    p.Tick();
                    Assert.True(++ticks < 2000);
                }
                Assert.Equal("Sfx 12", p.calls.Last());
                Assert.Equal(lost, p.Lost);
                Assert.NotEmpty(p.Sprites(42));
            }
            // The tenth escape ends the game, with Sfx 12, the lose track and Sfx 0 as the last
            // three calls.
            for (int i = 0; !p.calls.Contains("Track lose"); i++) {
                Assert.True(i < 2000);
                p.Tick();
            }
            Assert.Equal(new[] { "Sfx 12", "Track lose", "Sfx 0" }, p.calls.Skip(p.calls.Count - 3));
            Assert.True(p.Shows("GAME OVER"));
        }

        [Fact]
        public void ABubbleRisesAndShrinksAndShotsWaitForTheReload() {
            var p = new Player(1).StartGame();
            // One Sfx 20 is already in calls from starting the game. After 20 ticks a shot aimed
            // at cy 0.75 (y 96) plays the second.
            p.Tick(20);
            p.Tick(fire: true, cy: .75f);
            Assert.Equal(2, p.calls.Count(c => c == "Sfx 20"));
            // The new bubble is sprite 62 drawn at double size at (56, 88), along with sprite 112
            // at (60, 92).
            Assert.Contains("Spr 62 56 88 2 2 false false", p.Lines);
            Assert.Contains("Spr 112 60 92 false false", p.Lines);
            // Holding fire for 59 more ticks shoots nothing, while the bubble rises to (60, 80) as
            // sprite 77 at single size. The 60th tick fires again, so shots are 60 ticks apart.
            p.Tick(59, fire: true, cy: .75f);
            Assert.Equal(2, p.calls.Count(c => c == "Sfx 20"));
            Assert.Contains("Spr 77 60 80 1 1 false false", p.Lines);
            p.Tick(fire: true, cy: .75f);
            Assert.Equal(3, p.calls.Count(c => c == "Sfx 20"));
            // After 130 more ticks none of the bubble sprites 62, 77, 61 or 60 is drawn.
            p.Tick(130);
            Assert.Empty(p.Sprites(62, 77, 61, 60));
        }

        [Fact]
        public void EnemiesSnatchFishAndCarryThemOffAsLost() {
            var p = new Player(1).StartGame();
            // A robot trap (level 2 on) carries its catch up, a cyber-chomper (level 3 on) down.
            foreach (var (level, sprite, step) in new[] { (2, 68, -1), (3, 56, 1) }) {
                // For each enemy the test plays without shooting until it carries a fish. It then
                // checks that the carrier's y moves by step each tick within 0..128 until it is
                // gone, and that Lost is one higher a tick later.
                p.PlayUntil(() => p.calls.Contains($"Track levelUp gameLevel={level}"));
                p.PlayUntil(() => p.Carrier(sprite) != null, shoot: false);
                int lost = p.Lost;
                for (int y = p.Carrier(sprite).Value.y; p.Carrier(sprite) != null; y += step) {
                    Assert.Equal(y, p.Carrier(sprite).Value.y);
                    Assert.InRange(y, 0, 128);
                    p.PlayTick(false);
                }
                p.PlayTick(false);
                Assert.Equal(lost + 1, p.Lost);
            }

            // From level 4 two enemies hunt at once; a fish that one carries is not taken by the
            // other too, so each fish counted as lost is one that leaves the screen.
            p = new Player(3).StartGame();
            p.PlayUntil(() => p.calls.Contains("Track levelUp gameLevel=4"));
            p.PlayUntil(() => p.Sprites(43).Count > 0);
            // Over 400 ticks, the rise in Lost is never more than the number of fish that
            // vanished. A fish counts as still there if one of the same id is drawn within 1 px in
            // x and 2 px in y.
            for (int i = 0; i < 400; i++) {
                var before = p.Sprites(Player.FISH);
                int lost = p.Lost;
                p.PlayTick(false);
                var after = p.Sprites(Player.FISH);
                Assert.InRange(p.Lost - lost, 0, before.Count(f => !after.Any(g => g.id == f.id && Math.Abs(g.x - f.x) <= 1 && Math.Abs(g.y - f.y) <= 2)));
            }
        }

        [Fact]
        public void TouchingAMineEndsTheGame() {
            var p = new Player(1).StartGame();
            p.PlayUntil(() => p.calls.Contains("Track levelUp gameLevel=4"));
            p.PlayUntil(() => p.Sprites(43).Count > 0);
            // One tick after sprite 43 returns at level 4, the only sprite 76 or 58 drawn is a 76
            // at (92, 60).
            p.Tick();
            Assert.Equal(new[] { (76, 92, 60) }, p.Sprites(76, 58));
            // Holding right reaches it within 30 ticks, and Sfx 30 is the call just before the
            // lose track.
            for (int i = 0; !p.calls.Contains("Track lose"); i++) {
                Assert.True(i < 30);
                p.Tick(jx: 1);
            }
            Assert.Equal(p.calls.IndexOf("Track lose") - 1, p.calls.LastIndexOf("Sfx 30"));
            Assert.True(p.Shows("GAME OVER"));
        }

        [Fact]
        public void CatchingTheTargetCompletesTheLevelAndStartsTheNext() {
            var p = new Player(1).StartGame();
            // Level 1 completes after exactly five catches, matching CAPTURE 5 FISH.
            p.PlayUntil(() => p.Shows("LEVEL COMPLETE"));
            Assert.Equal(5, p.calls.Count(c => c == "Sfx 11"));
            // 31 ticks after LEVEL COMPLETE first shows, the level-2 track is called and the card
            // asks for 10 fish.
            p.Tick(31);
            Assert.Equal("Track levelUp gameLevel=2", p.calls.Last());
            Assert.True(p.Shows("\"LEVEL 2\""));
            Assert.True(p.Shows("\"CAPTURE 10 FISH\""));
            // 61 ticks later the card is gone, the lost counter reads 00 again, and sprite 37 is
            // drawn at (16, 88).
            p.Tick(61);
            Assert.Contains("PrintO \"LOST:00/10\" 87 2 3 0 0", p.Lines);
            Assert.Equal(new[] { (37, 16, 88) }, p.Sprites(37));
            // The first enemy appears exactly 120 ticks after that: none at 119, one at 120.
            p.Tick(119);
            Assert.Empty(p.Sprites(Player.ENEMIES));
            p.Tick();
            Assert.Single(p.Sprites(Player.ENEMIES));
        }

        [Fact]
        public void GameOverShowsTheHighScoreWhichStaysAcrossGames() {
            var p = new Player(1).StartGame();
            p.PlayUntil(() => p.calls.Contains("Track levelUp gameLevel=2"));
            p.PlayUntil(() => p.Sprites(43).Count > 0);
            // The score is taken after level 2 begins and the hook has been parked in the corner,
            // and it must be above zero. LoseAllFish then ends the game.
            p.Tick(150, jx: -1, jy: 1);
            int score = p.Score;
            p.LoseAllFish();
            Assert.True(score > 0);
            // GAME OVER lasts 60 ticks. The high-score page then shows the score padded to four
            // digits, and the title follows 61 ticks later.
            p.Tick(60);
            Assert.True(p.Shows("GAME OVER"));
            p.Tick();
            Assert.True(p.Shows("\"NEW HIGH SCORE\""));
            Assert.True(p.Shows($"\"SCORE: {score:d4}\""));
            p.Tick(61);
            Assert.True(p.Shows("SHOOT TO START"));

            // In the second game, firing plus 107 ticks reaches play, seen as the second level-1
            // track, and the score is back at 0.
            p.Tick(fire: true);
            p.Tick(107);
            Assert.Equal(2, p.calls.Count(c => c == "Track levelUp gameLevel=1"));
            Assert.Equal(0, p.Score);
            // After this loss the high-score page still holds the first game's score, while the
            // new score reads 0000.
            p.LoseAllFish();
            p.Tick(61);
            Assert.True(p.Shows($"\"HIGH SCORE:{score:d4}\""));
            Assert.True(p.Shows("\"SCORE: 0000\""));
        }
    }
}

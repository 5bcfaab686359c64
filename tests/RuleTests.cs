/*
 * Checks the finer rules behind the jobs by steering Player tick by tick and reading the sprites
 * and calls after each tick: one fish per hook, kelp, enemies taking and dropping fish, the hurt
 * face, and where new fish and enemies first appear. Each test brings the game to a level with
 * PlayUntil, then compares state before and after single ticks. Loops that might not end assert a
 * tick cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xunit;

namespace Meldator.NeoRetroBox.Hookshot.Tests {

    /// <summary>
    /// The rules and branches that the jobs rest on.
    /// </summary>
    public class RuleTests {
        [Fact]
        public void OnlyOneFishHangsOnTheHook() {
            var p = new Player(1).StartGame();
            p.PlayUntil(() => p.HookedFish != null, shoot: false);
            var hooked = p.HookedFish.Value;
            // The test steers toward the centre (x + 4, y + 4) of the nearest other fish until the
            // hook is within 6 px of it on both axes. The stick y is negated because up lowers the
            // screen y, and the hooked fish is left out by its x of hook.x - 8.
            for (int i = 0; ; i++) {
                Assert.True(i < 2000);
                var hook = p.Hook;
                var other = p.Sprites(Player.FISH).Where(f => f.x != hook.x - 8)
                    .OrderBy(f => Math.Abs(f.x + 4 - hook.x) + Math.Abs(f.y + 4 - hook.y)).First();
                if (Math.Abs(other.x + 4 - hook.x) < 6 && Math.Abs(other.y + 4 - hook.y) < 6) {
                    break;
                }
                p.Tick(jx: Math.Sign(other.x + 4 - hook.x), jy: -Math.Sign(other.y + 4 - hook.y));
            }
            // Three more ticks near that fish still leave a single Sfx 10 and the same fish on the
            // hook.
            p.Tick(3);
            Assert.Single(p.calls, "Sfx 10");
            Assert.Equal(hooked.id, p.HookedFish.Value.id);
        }

        [Fact]
        public void InKelpTheHookIsHurtAndOnlyRises() {
            var p = new Player(1).StartGame();
            p.PlayUntil(() => p.calls.Contains("Track levelUp gameLevel=2"));
            p.PlayUntil(() => p.Sprites(43).Count > 0);
            // From level 2, sixty ticks down and left stop in kelp at (27, 101). Ten ticks of
            // right and down then change nothing and draw sprite 42.
            p.Tick(60, jx: -1, jy: -1);
            var stuck = p.Hook;
            Assert.Equal((27, 101), stuck);
            p.Tick(10, jx: 1, jy: -1);
            Assert.Equal(stuck, p.Hook);
            Assert.NotEmpty(p.Sprites(42));
            // One tick of up moves the hook up a pixel, even from inside the kelp.
            p.Tick(jy: 1);
            Assert.Equal((stuck.x, stuck.y - 1), p.Hook);
        }

        [Fact]
        public void AnEnemyTakingTheHookedFishHurtsTheHook() {
            var p = new Player(1).StartGame();
            p.PlayUntil(() => p.calls.Contains("Track levelUp gameLevel=2"));
            (int id, int x, int y)? hooked;
            int caught;
            int ticks = 0;
            // Playing without shots, the loop ends on a tick in which a hooked fish leaves the
            // hook without a catch. That tick draws sprite 42, and Carrier(68) is not null.
            do {
                Assert.True(ticks++ < 20000);
                hooked = p.HookedFish;
                caught = p.calls.Count(c => c == "Sfx 11");
                p.PlayTick(false);
            } while (hooked == null || p.HookedFish != null || p.calls.Count(c => c == "Sfx 11") > caught);
            Assert.NotEmpty(p.Sprites(42));
            Assert.NotNull(p.Carrier(68));
        }

        [Fact]
        public void ATrappedEnemyDropsItsFishThenFloatsOffOrBreaksFree() {
            var p = new Player(1).StartGame();
            p.PlayUntil(() => p.calls.Contains("Track levelUp gameLevel=2"));
            // The test waits for a robot trap carrying a fish above y 30, then fires at its
            // centre, turning pixels into 0..1 by dividing by 128.
            p.PlayUntil(() => p.Carrier(68)?.y < 30, shoot: false);
            var trap = p.Carrier(68).Value;
            int fishes = p.Sprites(Player.FISH).Count;
            p.Tick(fire: true, cx: (trap.x + 8) / 128f, cy: (trap.y + 4) / 128f);
            // The hit trap no longer carries anything, yet the fish count is unchanged, so the
            // fish is dropped and not removed.
            Assert.Null(p.Carrier(68));
            Assert.Equal(fishes, p.Sprites(Player.FISH).Count);
            p.Tick(12);
            Assert.Null(p.Carrier(Player.ENEMIES));
            // While the bubble, sprite 62, is drawn, an enemy shares its x. Both must be gone
            // within 150 ticks.
            int ticks = 0;
            while (p.Sprites(62).Count > 0 && ticks < 150) {
                Assert.Contains(p.Sprites(Player.ENEMIES), e => e.x == p.Sprites(62)[0].x);
                p.Tick();
                ticks++;
            }
            Assert.True(ticks < 150);
            Assert.Empty(p.Sprites(Player.ENEMIES));

            // The test then shoots a free enemy while sprite 48 is drawn. The bubble lasts through
            // the firing tick plus 148, and when it goes the enemy is still on screen.
            p.PlayUntil(() => p.Sprites(Player.ENEMIES).Count > 0 && p.Sprites(48).Count > 0, shoot: false);
            var enemy = p.Sprites(Player.ENEMIES)[0];
            p.Tick(fire: true, cx: (enemy.x + 8) / 128f, cy: (enemy.y + 4) / 128f);
            p.Tick(148);
            Assert.NotEmpty(p.Sprites(62));
            p.Tick();
            Assert.Empty(p.Sprites(62));
            Assert.NotEmpty(p.Sprites(Player.ENEMIES));
        }

        [Fact]
        public void ACaughtFishIsNeverTakenOrCountedLost() {
            var p = new Player(3).StartGame();
            p.PlayUntil(() => p.calls.Contains("Track levelUp gameLevel=2"));
            // Without shots the enemies of levels 2 and 3 are free to take fish. The hurt face may
            // only start from an escape, from kelp, from losing the fish on the hook (even one
            // hooked in the same tick), or stay on from the level before.
            for (int i = 0; !p.calls.Contains("Track levelUp gameLevel=4") && !p.calls.Contains("Track lose"); i++) {
                Assert.True(i < 40000);
                // Before each tick the test records whether sprite 42 is on and any cause already
                // present: no sprite 43, a fish on the hook, or the hook in kelp.
                bool hurt = p.Sprites(42).Count > 0;
                bool cause = p.Sprites(43).Count == 0 || p.HookedFish != null || p.InKelp(p.Hook.x, p.Hook.y);
                int escapes = p.calls.Count(c => c == "Sfx 12");
                p.PlayTick(false);
                if (!hurt && p.Sprites(42).Count > 0) {
                    // A fish on the hook after the tick or a new Sfx 12 also counts as a cause.
                    cause |= p.HookedFish != null || p.calls.Count(c => c == "Sfx 12") > escapes;
                    Assert.True(cause, $"hurt with no cause after {i} ticks");
                }
            }
        }

        [Fact]
        public void ANewFishIsFirstDrawnOffTheScreenOnEitherSide() {
            var p = new Player(1).StartGame();
            var sides = new HashSet<int>();
            // before holds the fish drawn on the previous tick, so only fish with no near match
            // there count as new.
            var before = p.Sprites(Player.FISH);
            for (int i = 0; !p.calls.Contains("Track levelUp gameLevel=2"); i++) {
                Assert.True(i < 20000);
                p.PlayTick(false);
                var now = p.Sprites(Player.FISH);
                // A fish with none drawn within 3 px of it the tick before, and not just hooked.
                foreach (var f in now.Where(f => !before.Any(b => Math.Abs(b.x - f.x) <= 3 && Math.Abs(b.y - f.y) <= 3)
                        && f != p.HookedFish)) {
                    // A new fish is first drawn at x -14 or less or 142 or more, and both signs
                    // must turn up before level 2.
                    Assert.True(f.x <= -14 || f.x >= 142, $"a fish first drawn at x {f.x}");
                    sides.Add(Math.Sign(f.x));
                }
                before = now;
            }
            Assert.Equal(2, sides.Count);
        }

        [Fact]
        public void ANewEnemyEntersFromASideNotTheCentre() {
            var p = new Player(1).StartGame();
            p.PlayUntil(() => p.calls.Contains("Track levelUp gameLevel=2"));
            p.PlayUntil(() => p.Sprites(Player.ENEMIES).Count > 0, shoot: false);
            // The first enemy of level 2 is alone and first drawn at x -20 or less or 132 or more.
            var enemy = p.Sprites(Player.ENEMIES).Single();
            Assert.True(enemy.x <= -20 || enemy.x >= 132, $"an enemy first drawn at x {enemy.x}");
        }
    }
}

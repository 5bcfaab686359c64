using System;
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
            p.Tick(3);
            Assert.Single(p.calls, "Sfx 10");
            Assert.Equal(hooked.id, p.HookedFish.Value.id);
        }

        [Fact]
        public void InKelpTheHookIsHurtAndOnlyRises() {
            var p = new Player(1).StartGame();
            p.PlayUntil(() => p.calls.Contains("Track levelUp gameLevel=2"));
            p.PlayUntil(() => p.Sprites(43).Count > 0);
            p.Tick(60, jx: -1, jy: -1);
            var stuck = p.Hook;
            Assert.Equal((27, 101), stuck);
            p.Tick(10, jx: 1, jy: -1);
            Assert.Equal(stuck, p.Hook);
            Assert.NotEmpty(p.Sprites(42));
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
            p.PlayUntil(() => p.Carrier(68)?.y < 30, shoot: false);
            var trap = p.Carrier(68).Value;
            int fishes = p.Sprites(Player.FISH).Count;
            p.Tick(fire: true, cx: (trap.x + 8) / 128f, cy: (trap.y + 4) / 128f);
            Assert.Null(p.Carrier(68));
            Assert.Equal(fishes, p.Sprites(Player.FISH).Count);
            p.Tick(12);
            Assert.Null(p.Carrier(Player.ENEMIES));
            int ticks = 0;
            while (p.Sprites(62).Count > 0 && ticks < 150) {
                Assert.Contains(p.Sprites(Player.ENEMIES), e => e.x == p.Sprites(62)[0].x);
                p.Tick();
                ticks++;
            }
            Assert.True(ticks < 150);
            Assert.Empty(p.Sprites(Player.ENEMIES));

            p.PlayUntil(() => p.Sprites(Player.ENEMIES).Count > 0 && p.Sprites(48).Count > 0, shoot: false);
            var enemy = p.Sprites(Player.ENEMIES)[0];
            p.Tick(fire: true, cx: (enemy.x + 8) / 128f, cy: (enemy.y + 4) / 128f);
            p.Tick(148);
            Assert.NotEmpty(p.Sprites(62));
            p.Tick();
            Assert.Empty(p.Sprites(62));
            Assert.NotEmpty(p.Sprites(Player.ENEMIES));
        }
    }
}

using System;
using System.Globalization;

using UnityEngine;

namespace Meldator.NeoRetroBox.Hookshot.Example {

    /// <summary>
    /// Plays the host's part: creates the game through HookshotGameData, starts it, and runs ticks
    /// from standard input, one line a step: TICKS JX JY CX CY FIRE. It prints each kept Music,
    /// Sfx and Track call as it is made, then after each step the tick count and that tick's frame
    /// buffer.
    /// </summary>
    public static class Program {
        public static int Main() {
            var gameData = new HookshotGameData {
                content = new GameContent { resolutionWidth = 128, resolutionHeight = 128 },
                frameBuffer = new FrameBuffer()
            };
            HookshotGameCode game = gameData.Instantiate(new GameParameters());
            game.Start();

            int tick = 0;
            string line;
            while ((line = Console.ReadLine()) != null) {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                int ticks = 0;
                var numbers = new float[6];
                bool readable = words.Length == 6 && int.TryParse(words[0], out ticks) && ticks >= 0;
                for (int i = 1; readable && i < 6; i++) {
                    readable = float.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]);
                }
                if (!readable) {
                    Console.Error.WriteLine($"skipped, not TICKS JX JY CX CY FIRE: {line}");
                    continue;
                }

                game.input.joystick = new Vector2(numbers[1], numbers[2]);
                game.input.cursor = new Vector2(numbers[3], numbers[4]);
                game.input.cursorPrimaryButton = numbers[5] != 0;
                for (int i = 0; i < ticks; i++) {
                    game.Tick();
                    tick++;
                    game.calls.ForEach(Console.WriteLine);
                    game.calls.Clear();
                }

                Console.WriteLine($"tick {tick}");
                gameData.frameBuffer.lines.ForEach(Console.WriteLine);
                Console.WriteLine();
            }
            return 0;
        }
    }
}

/*
 * Declares a sprite-drawing contract and a data object that builds each Hookshot game from the
 * given parameters.
 */
using UnityEngine;
using Meldator.NeoRetroBox;

namespace Meldator.NeoRetroBox.Hookshot
{
    public interface IDrawSprite
    {
        void DrawSprite(int sprite, int x, int y, int width, int height, bool flipX, bool flipY);
    }

    public class HookshotGameData : GameData<HookshotGameCode>
    {
        protected override HookshotGameCode CreateInstance(GameParameters gameParameters)
        {
            // Each new game shares this object's content and frame buffer.
            return new HookshotGameCode(gameParameters, this.content, this.frameBuffer);
        }
    }
}

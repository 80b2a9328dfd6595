using System.IO;
using UnityEngine;
using Xunit;

namespace BoxInfo.Tests
{
    // The panel's art, found in the game by name or loaded from the textures folder.
    public class GameArtTests
    {
        [Fact]
        public void ArtComesFromTheGameAndTheTexturesFolder() => Sandbox.Run(() =>
        {
            string textures = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "textures");
            Directory.CreateDirectory(textures);
            // A 40 by 30 PNG's signature and header; the picture itself stays blank here.
            File.WriteAllBytes(Path.Combine(textures, "Arena Crown.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A,
                0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 40, 0, 0, 0, 30, 8, 6, 0, 0, 0 });
            File.WriteAllText(Path.Combine(textures, "menugradient1.png"), "not a picture");
            var s = new Session();
            string board = s.Do("send 177 [\"leaderboard\", [], {\"kind\": \"leaderboard\", \"ids\": [\"111\"], \"n\": [\"Alex\"], \"comp\": [1]}]\nwait 0.3");
            Assert.Contains("Panel art: boxes 4/4, token yes, lock yes, arrow yes, X yes, token colors from the game, steam profile yes, "
                + "semibot yes, crown yes, hover no, loading yes (game animation).", board);
            Assert.Equal(40, GameArt.Crown.texture.width);
            // The token step from the prefab's 240-high image.
            Assert.Equal(0.18f, GameArt.TokenStep, 3);
            // The crown beside the name of whoever has every badge.
            Assert.Contains("text \"Earned all badges.\"", s.Do("mouse 637 320\nwait 0.1\nscreen"));
        }, ownFolder: true);

        [Fact]
        public void FirstMatchOfANameIsKept() => Sandbox.Run(() =>
        {
            var s = new Session();
            Sprite later = Sprite.Create(new Texture2D(8, 8), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f);
            later.name = " ICON X ";
            s.Do("send 177 [\"tokens\", [], {\"kind\": \"tokens\"}]\nwait 0.3");
            Assert.Equal("Icon X", GameArt.Close.name);
            // The game spells it "ultrarare".
            Assert.Equal("result screen_box ultrarare", GameArt.Box[3].name);
        });
    }
}

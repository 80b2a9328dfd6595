using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BoxInfo.Tests
{
    // The player's head on a profile and on the leaderboard's rows, from a copy of the game's menu
    // avatar.
    public class HeadshotTests
    {
        private static string Profile(string id, string more = "") =>
            $"send 177 [\"profile\", [], {{\"kind\": \"profile\", \"id\": \"{id}\", \"name\": \"P{id}\"{more}}}]\nwait 1.5\nscreen";

        // The copy's part, under the holder the headshot parks it in.
        private static T Copy<T>() where T : Component =>
            Resources.FindObjectsOfTypeAll<T>().Single(c => c.transform.root.name == "BoxInfo Profile Avatar");

        [Fact]
        public void ProfileShowsTheLivePlayersHead() => Sandbox.Run(() =>
        {
            var s = new Session();
            string shown = s.Do("player 111 \"Alex\" 3,1,0\n" + Profile("111"));
            Assert.Contains("Profile avatar: copied 'Menu Avatar' (prefab), camera 'Menu Camera', cosmetics yes, eyes yes.", shown);
            Assert.Contains("Profile avatar: head 0.23 m, camera 0.70 m away (lens 24).", shown);
            Assert.Contains("image BoxInfo Profile Avatar 372,276 124 124", shown);
            Assert.Equal(new[] { 3, 1, 0, 0 }, Copy<PlayerCosmetics>().colorsEquipped);
            // The eyes follow the mouse.
            PlayerEyes eyes = Copy<PlayerEyes>();
            s.Do("mouse 200 300\nwait 0.1");
            float left = eyes.lookAt.x;
            s.Do("mouse 1700 300\nwait 0.1");
            Assert.NotEqual(left, eyes.lookAt.x);
            // A page without the player lets the copy go.
            s.Do("send 177 [\"tokens\", [], {\"kind\": \"tokens\"}]\nwait 0.3");
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "BoxInfo Profile Avatar");
        });

        [Fact]
        public void SavedLookIsMatchedByAssetId() => Sandbox.Run(() =>
        {
            // The game's assets: hat_cowboy, glasses_round, hair_spiky, scarf_red. An id found
            // elsewhere moves, one not found is dropped, one twice counts once, none keeps the
            // index.
            var s = new Session();
            s.Do(Profile("333", ", \"colors\": [1, 2], \"cos\": [0, 7, 3, 1], \"cosN\": [\"hair_spiky\", \"gone_hat\", \"hair_spiky\", \"\"]"));
            Assert.Equal(new[] { 2, 1 }, Copy<PlayerCosmetics>().cosmeticEquippedRaw);
            Assert.Equal(new[] { 1, 2, 0, 0 }, Copy<PlayerCosmetics>().colorsEquipped);
            // A row's look comes from the companion mod.
            Assert.Contains("image BoxInfo Profile Avatar 460,300 70 70", s.Do("looks 444 {\"colors\": [2, 2], \"cos\": [1], \"cosN\": [\"glasses_round\"]}\n"
                + "send 177 [\"leaderboard\", [], {\"kind\": \"leaderboard\", \"ids\": [\"444\"], \"n\": [\"Dana\"]}]\nwait 1.5\nscreen"));
        });

        [Fact]
        public void BlankLookOrNoMenuAvatarShowsThePlaceholder() => Sandbox.Run(() =>
        {
            var s = new Session();
            string row = s.Do("looks 222 {\"colors\": [0, 0], \"cos\": []}\n"
                + "send 177 [\"leaderboard\", [], {\"kind\": \"leaderboard\", \"ids\": [\"222\"], \"n\": [\"Blake\"]}]\nwait 1\nscreen");
            Assert.DoesNotContain("image ", row);
            Assert.Contains(Resources.FindObjectsOfTypeAll<Image>(), i => i.name == "Counter_Player_Icon" && i.gameObject.activeInHierarchy);

            Object.Destroy(Resources.FindObjectsOfTypeAll<PlayerAvatarMenu>().Single().gameObject);
            string profile = s.Do("player 111 \"Alex\" 3,1,0\n" + Profile("111"));
            Assert.Contains("Profile avatar: the game's menu avatar wasn't found.", profile);
            Assert.DoesNotContain("image ", profile);
        });

        [Fact]
        public void LookIsBlankWithoutColoursOrCosmetics() => Sandbox.Run(() =>
        {
            Assert.True(AvatarHeadshot.IsBlank(null, null));
            Assert.True(AvatarHeadshot.IsBlank(new[] { 0, -1 }, new int[0]));
            Assert.False(AvatarHeadshot.IsBlank(new[] { 0, 2 }, null));
            Assert.False(AvatarHeadshot.IsBlank(new[] { 0 }, new[] { 4 }));
            var s = new Session();
            s.Do("player 111 \"Alex\"");
            // Someone in the lobby has a look; anyone else only a saved one that isn't blank.
            Assert.True(AvatarHeadshot.HasLook("111", null));
            Assert.False(AvatarHeadshot.HasLook("999", new[] { 0, 0 }));
            Assert.True(AvatarHeadshot.HasLook("999", new[] { 0, 3 }));
        });
    }
}

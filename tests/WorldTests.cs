/*
 * Checks the lobby box wall through scripted sessions. Each test builds a fresh Session, feeds it
 * text commands through Do (placing boxes, looking, pressing keys, waiting, sending events,
 * switching to guest) and asserts on the text it returns. Screen dumps list drawn text and icons,
 * and sent dumps list outgoing events. State written by the session is also read back through
 * BoxInfoLink.Boxes and BoxInfoLink.Replies, keyed by the objects in s.World.Boxes.
 */
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using LobbyCommands;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace BoxInfo.Tests
{
    // The jobs on the lobby's box wall: the card, the keys, the tracker, markers, names, the
    // host's question, and playing as a guest.
    public class WorldTests
    {
        /// <summary>
        /// Six box commands, each with a kind, a key ("-" for the drone), a title, a description,
        /// two integers and an optional progress text. "look n" counts them from 1 in this order,
        /// so look 1 is Hunter and look 6 is Dash.
        /// </summary>
        private const string Wall = """
            box badge hunter "Hunter (badge)" "Kill 25 monsters." 2 1 "40%"
            box ability speed "Speed (ability)" "Run faster." 1 3 "12/25"
            box drone - "Drone (unequip all)" "Takes everything off." 0 0
            box badge ghost "Ghost (badge)" "Never get seen." 3 0
            box ability apex "Apex (ability)" "Hit harder." 3 5
            box ability dash "Dash (ability)" "Dodge. Can't be mastered." 0 1
            """;
        /// <summary>
        /// Icon prefixes as they appear in a screen dump, counted by Count to tell which markers
        /// were drawn.
        /// </summary>
        private const string Check = "icon #4DA964", Star = "icon #D29F32", Ring = "icon #A85CFF";

        /// <summary>
        /// The part is escaped so it is matched literally, and Regex.Matches counts non-overlapping
        /// hits, so two markers of one kind give 2.
        /// </summary>
        private static int Count(string s, string part) => Regex.Matches(s, Regex.Escape(part)).Count;

        [Fact]
        public void LookingAtABoxShowsItsCard() => Sandbox.Run(() =>
        {
            var s = new Session();
            // Later look commands pick out boxes that this command placed.
            s.Do(Wall);
            string card = s.Do("look 1\nwait 0.2\nscreen");
            Assert.Contains("text \"Badge  |  40%\"", card);
            Assert.Matches("text \"Hunter\" \\S+ 44 #C273FF", card);
            Assert.Contains("text \"You have it.\"", card);
            Assert.Contains("text \"Kill 25 monsters.\"", card);
            Assert.Contains("text \"[G] Equip / unequip      [T] Track progress\"", card);
            Assert.Contains("text \"[G] Unequip all\"", s.Do("look 3\nwait 0.2\nscreen"));
            // "look none" clears the target, and after that no text at all is drawn.
            Assert.DoesNotContain("text ", s.Do("look none\nwait 0.2\nscreen"));

            // In a room the box says what it is in its instantiation data, not the companion mod.
            s.Do("host\nbox badge crown \"Crown (badge)\" \"Wear it.\" 3 0");
            // The hosted box is the seventh (index 6 after the wall's 0 to 5), so "look 7" targets
            // it. Its companion-mod title is overwritten, and the card still shows "Crown", taken
            // from the command.
            BoxInfoLink.Boxes[s.World.Boxes[6]].Title = "Not this";
            Assert.Contains("text \"Crown\"", s.Do("look 7\nwait 0.2\nscreen"));
        });

        [Fact]
        public void ToggleKeyTurnsTheCardOffAndOn() => Sandbox.Run(() =>
        {
            var s = new Session();
            s.Do(Wall + "\nlook 1\nwait 0.2");
            string off = s.Do("key F9\nwait 0.1\nscreen");
            Assert.Contains("text \"Box info panel off. Press F9 to turn it back on.\"", off);
            Assert.DoesNotContain("\"Hunter\"", off);
            // Typing in chat doesn't flip it.
            string typed = s.Do("chat on\nkey F9\nchat off\nwait 3.1\nscreen");
            Assert.DoesNotContain("panel on", typed);
            Assert.DoesNotContain("\"Hunter\"", typed);
            Assert.Contains("text \"Box info panel on.\"", s.Do("key F9\nwait 0.2\nscreen"));
            // The card text is checked only after a further 3 s wait.
            Assert.Contains("text \"Hunter\"", s.Do("wait 3\nscreen"));
        });

        [Fact]
        public void EquipKeyUsesTheBoxLookedAt() => Sandbox.Run(() =>
        {
            var s = new Session();
            s.Do(Wall);
            Assert.Contains("text \"Equipped 'Hunter (badge)'.\"", s.Do("look 1\nwait 0.2\nkey G\nwait 0.3\nscreen"));
            Assert.Contains("text \"You don't have 'Ghost (badge)' yet.\"", s.Do("look 4\nwait 0.2\nkey G\nwait 0.3\nscreen"));
            Assert.Contains("text \"Unequipped everything.\"", s.Do("look 3\nwait 0.2\nkey G\nwait 0.3\nscreen"));
            // After "unequip all" the companion-mod state of both Hunter and Speed reads 1.
            Assert.Equal(1, BoxInfoLink.Boxes[s.World.Boxes[0]].State);
            Assert.Equal(1, BoxInfoLink.Boxes[s.World.Boxes[1]].State);

            s.Do("guest\nlook 1\nwait 0.2\nsent");
            // As a guest, G does not act locally. It sends event 176 to the master with 1001, the
            // view id of box 1.
            Assert.Contains("sent 176 MasterClient 1001", s.Do("key G\nsent"));
        });

        [Fact]
        public void TrackKeyKeepsProgressOnScreenUntilDone() => Sandbox.Run(() =>
        {
            var s = new Session();
            // Sets Ghost's progress text and description before it is tracked, so the tracker
            // shows them.
            s.Do(Wall + "\nprogress 4 \"3/10\" \"Stay hidden for a whole level.\"\nlook 4\nwait 0.2");
            string tracker = s.Do("key T\nwait 0.2\nscreen");
            Assert.Contains("text \"Tracking\" 45,", tracker);
            Assert.Contains("text \"3/10\"", tracker);
            Assert.Contains("text \"Stay hidden for a whole level.\"", tracker);
            string stopped = s.Do("key T\nwait 0.2\nscreen");
            Assert.Contains("text \"Stopped tracking 'Ghost'.\"", stopped);
            Assert.DoesNotContain("\"Tracking\"", stopped);

            // Tracks Ghost again, then reports it as "Earned!" with an empty description. After
            // 3.1 s the tracker has dropped it by itself.
            s.Do("key T\nwait 0.2\nprogress 4 \"Earned!\" \"\"");
            string done = s.Do("wait 3.1\nscreen");
            Assert.Contains("is done, stopped tracking it.", done);
            Assert.DoesNotContain("\"Tracking\"", done);
        });

        [Fact]
        public void TrackKeyRefusesWhatIsFinished() => Sandbox.Run(() =>
        {
            var s = new Session();
            s.Do(Wall);
            // Looks at box n, presses T and returns the screen, so each call below checks one
            // refusal or acceptance.
            string T(int n) => s.Do($"look {n}\nwait 0.2\nkey T\nwait 0.1\nscreen");
            Assert.Contains("\"'Hunter' is already earned, there's nothing left to track.\"", T(1));
            // Apex and Dash are refused with different wording from Hunter, and Speed (box 2) is
            // the one that can be tracked.
            Assert.Contains("\"'Apex' is already mastered, there's nothing left to track.\"", T(5));
            Assert.Contains("\"'Dash' is already unlocked and can't be mastered, there's nothing left to track.\"", T(6));
            Assert.Contains("\"Tracking 'Speed'. Its progress stays on screen.\"", T(2));
        });

        [Fact]
        public void MarkersShowWhatYouHave() => Sandbox.Run(() =>
        {
            var s = new Session();
            string wall = s.Do(Wall + "\nwait 0.5\nscreen");
            // Hunter, Apex and Dash have the check, Speed the star, mastered Apex the ring as well.
            Assert.Equal(3, Count(wall, Check));
            Assert.Equal(1, Count(wall, Star));
            Assert.Equal(1, Count(wall, Ring));
            // Once the Markers/Marker Distance setting is 3, no icon of any kind is drawn.
            Assert.DoesNotContain("icon ", s.Do("set Markers/Marker Distance 3\nwait 0.3\nscreen"));
        });

        [Fact]
        public void NamesShowWhileInTheTruck() => Sandbox.Run(() =>
        {
            var s = new Session();
            s.Do(Wall + "\nlook 2\nwait 0.3");
            // Names appear only while in the truck, each in its own colour. The drone shows as
            // "UNEQUIP", not its full title.
            string names = s.Do("truck on\nwait 0.5\nscreen");
            Assert.Matches("text \"HUNTER\" \\S+ \\d+ #C273FF", names);
            Assert.Matches("text \"GHOST\" \\S+ \\d+ #FF9914", names);
            Assert.Matches("text \"UNEQUIP\" \\S+ \\d+ #FF4540", names);
            Assert.DoesNotContain("HUNTER", s.Do("truck off\nwait 0.4\nscreen"));
        });

        [Fact]
        public void HostsQuestionTakesOneAnswer() => Sandbox.Run(() =>
        {
            var s = new Session();
            s.Do(Wall + "\nlook 1\nwait 0.2");
            // Event 170 carries the question text and a time in seconds, shown as the "12s"
            // countdown.
            string asked = s.Do("send 170 [\"Would you like to equip Hunter?\", 12.0]\nwait 0.3\nscreen");
            Assert.Contains("text \"Would you like to equip Hunter?\"", asked);
            Assert.Contains("text \"[Y]  Yes          [N]  No          12s\"", asked);
            // G pressed during the question leaves Hunter's state at 1. Y answers, and the later N
            // finds no open question, so Replies holds exactly one true.
            s.Do("key G\nwait 0.3\nkey Y\nwait 0.1\nkey N\nwait 0.3");
            Assert.Equal(1, BoxInfoLink.Boxes[s.World.Boxes[0]].State);
            Assert.Equal(new[] { true }, BoxInfoLink.Replies);
            // An empty question with 0 seconds clears the open one before the screen is read.
            Assert.DoesNotContain("Again?", s.Do("send 170 [\"Again?\", 12.0]\nwait 0.3\nsend 170 [\"\", 0]\nwait 0.3\nscreen"));
        });

        [Fact]
        public void GuestTalksToTheMasterAlone() => Sandbox.Run(() =>
        {
            var s = new Session();
            s.Do("guest\n" + Wall + "\nwait 0.1");
            // Joining as a guest sends 165 to the master at once, with no payload.
            Assert.Contains("sent 165 MasterClient null", s.Do("sent"));
            // Event 172 shows up only after the 1.2 s wait.
            Assert.Contains("sent 172 MasterClient null", s.Do("wait 1.2\nsent"));
            Assert.Contains("sent 166 MasterClient 1001", s.Do("look 1\nwait 0.2\nsent"));
            // An answer names its box by view id (1001 is box 1) and may carry a progress text
            // that replaces the card's own.
            string answered = s.Do("send 167 [1001, \"Host says hi.\", \"55%\"]\nwait 0.2\nscreen");
            Assert.Contains("text \"Host says hi.\"", answered);
            Assert.Contains("text \"Badge  |  55%\"", answered);

            // Delivered straight from sender 2 instead of through the master, this text is never
            // shown.
            PhotonNetwork.NetworkingClient.Deliver(new EventData { Code = 169, Sender = 2, CustomData = "Not from the host." });
            Assert.DoesNotContain("Not from the host.", s.Do("wait 0.2\nscreen"));
            // Y on a question from the master goes back to the master as 171 with true.
            Assert.Contains("sent 171 MasterClient true", s.Do("send 170 [\"Equip it?\", 10.0]\nwait 0.1\nkey Y\nsent"));
            // A new scene: the boxes are gone, and the master is greeted again.
            string scene = s.Do("scene\nwait 0.3\nscreen\nsent");
            Assert.DoesNotContain("text ", scene);
            Assert.Contains("sent 165 MasterClient null", scene);
        });

        [Fact]
        public void WallInFrontHidesTheBox() => Sandbox.Run(() =>
        {
            var s = new Session();
            // Between box 1 and where the camera looks at it from, 2 m in front.
            var pillar = new GameObject("Pillar");
            // The pillar sits between box 1 and the camera position used when looking at it. A 1 x
            // 1 x 0.1 collider is enough to block the line of sight.
            pillar.transform.position = new Vector3(-2.4f, 1.2f, 4.8f);
            pillar.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.1f);
            string hidden = s.Do(Wall + "\nlook 1\nwait 0.3\nscreen");
            Assert.DoesNotContain("\"Hunter\"", hidden);
            // Box 1's check marker, drawn with 948, is hidden along with the card.
            Assert.DoesNotContain(Check + " 948", hidden);
            // Disabling the pillar removes the obstruction, and both the card and the marker
            // return on the next check.
            pillar.SetActive(false);
            string seen = s.Do("wait 0.3\nscreen");
            Assert.Contains("text \"Hunter\"", seen);
            Assert.Contains(Check + " 948", seen);
        });

        [Fact]
        public void LateAnswerForAnotherBoxIsDropped() => Sandbox.Run(() =>
        {
            var s = new Session();
            // Box 1 is looked at first and box 2 last, so a reply for 1001 arrives for a box no
            // longer targeted.
            s.Do("guest\n" + Wall + "\nlook 1\nwait 0.2\nlook 2\nwait 0.2");
            Assert.DoesNotContain("Old news.", s.Do("send 167 [1001, \"Old news.\"]\nwait 0.2\nscreen"));
            // A reply for 1002, the box looked at now, is shown.
            Assert.Contains("text \"Fresh news.\"", s.Do("send 167 [1002, \"Fresh news.\"]\nwait 0.2\nscreen"));
        });

        [Fact]
        public void StatesComeAsObjectsOrAsViewIds() => Sandbox.Run(() =>
        {
            var s = new Session();
            // Offline the companion mod's objects; as a guest the master's view ids.
            Assert.Equal(3, Count(s.Do(Wall + "\nwait 0.5\nscreen"), Check));
            // Event 173 pairs view ids with states by position: 1001 gets 0 and 1002 gets 3. That
            // yields two checks and one star.
            string ids = s.Do("guest\nsend 173 [[1001, 1002], [0, 3]]\nwait 0.4\nscreen");
            Assert.Equal(2, Count(ids, Check));
            Assert.Equal(1, Count(ids, Star));
        });
    }
}

/*
 * Drives a Session with scripted events under code 168 and checks the screen dump and log for the
 * badge and progress pop-ups. Each event carries header, title, body and rarity, with optional
 * trailing elements. At reads a title's position out of the dump. The sound test writes WAV clips,
 * built by Wave, into a sounds folder beside the plug-in's assembly before the Session starts, so
 * they are there when it loads.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace BoxInfo.Tests
{
    // The host's pop-ups for badges and progress, and their sounds.
    public class NotificationTests
    {
        /// <summary>
        /// The trailing newline lets several notes be concatenated into one script; `more` appends
        /// extra array elements such as ", true" or ", false, 2".
        /// </summary>
        private static string Note(string header, string title, string body, int rarity, string more = "") =>
            $"send 168 [\"{header}\", \"{title}\", \"{body}\", {rarity}{more}]\n";

        // Where a title stands on screen, or null.
        private static (int x, int y)? At(string screen, string title)
        {
            // The title goes into the pattern unescaped, so it should be plain letters; the
            // coordinates may be negative.
            Match m = Regex.Match(screen, $"text \"{title}\" (-?\\d+),(-?\\d+)");
            return m.Success ? (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)) : null;
        }

        [Fact]
        public void PopUpsStackFiveAtMostAndFade() => Sandbox.Run(() =>
        {
            var s = new Session();
            string[] titles = { "Alpha", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf" };
            // Rarity cycles with i % 4, so Alpha has 0 and Bravo 1, which the colour checks below
            // rely on.
            string notes = string.Concat(titles.Select((t, i) => Note("Badge unlocked", t, "Number " + i + ".", i % 4)));
            // `early` is taken 0.05 s in, while the cards are still sliding, for the position
            // check further down.
            string early = s.Do(notes + Note("Badge unlocked", "", "No title.", 0) + "wait 0.05\nscreen");
            string shown = s.Do("wait 0.5\nscreen");
            // Titles show upper-cased at size 52, and the colour follows rarity: #6BE673 for 0,
            // #5CADFF for 1.
            Assert.Matches("text \"ALPHA\" \\S+ 52 #6BE673", shown);
            Assert.Matches("text \"BRAVO\" \\S+ 52 #5CADFF", shown);
            // Foxtrot is sixth, so it waits while five are up.
            Assert.Null(At(shown, "FOXTROT"));
            Assert.DoesNotContain("No title.", shown);
            // Newest at the bottom, each sliding in from the right.
            for (int i = 1; i < 5; i++) Assert.True(At(shown, titles[i].ToUpper()).Value.y > At(shown, titles[i - 1].ToUpper()).Value.y);
            Assert.True(At(early, "ALPHA").Value.x > At(shown, "ALPHA").Value.x);
            // Six seconds and a bit for the body, then they fade, and the two waiting come in.
            string later = s.Do("wait 7.5\nscreen");
            // 8.05 s have passed since the notes arrived.
            Assert.Null(At(later, "ALPHA"));
            Assert.NotNull(At(later, "GOLF"));
            // No sounds folder exists in this test's setup, so the load is logged and nothing
            // plays.
            Assert.Contains("No sounds folder at", s.Log);
            Assert.DoesNotContain("[Sound]", s.Log);
        });

        [Fact]
        public void NotesForOneTitleMerge() => Sandbox.Run(() =>
        {
            var s = new Session();
            string progress = s.Do(Note("Badge progress", "Hunter", "12/25", 2, ", true") + "wait 0.5\n"
                + Note("Badge progress", "Hunter", "13/25", 2, ", true") + "wait 0.5\nscreen");
            Assert.Single(Regex.Matches(progress, "\"HUNTER\""));
            Assert.Contains("\"13/25\"", progress);
            // The unlock ends the progress card.
            string earned = s.Do(Note("Badge unlocked", "Hunter", "Kill 25 monsters.", 2) + "wait 1.2\nscreen");
            Assert.Single(Regex.Matches(earned, "\"HUNTER\""));
            Assert.DoesNotContain("13/25", earned);
            // The replace flag updates a card in place.
            string replaced = s.Do(Note("Ability progress", "Speed", "1/3", 1, ", false, 2") + "wait 0.5\n"
                + Note("Ability progress", "Speed", "2/3", 1, ", false, 2") + "wait 0.5\nscreen");
            Assert.Single(Regex.Matches(replaced, "\"SPEED\""));
            Assert.Contains("\"2/3\"", replaced);
        });

        [Fact]
        public void SoundsComeFromTheSoundsFolder() => Sandbox.Run(() =>
        {
            string sounds = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "sounds");
            string Clip(int i) => Path.Combine(sounds, Notifications.ClipNames[i] + ".wav");
            Directory.CreateDirectory(sounds);
            // Clips 0 and 4 are 16-bit and clip 2 is 24-bit; clips 1 and 3 are not written.
            Wave(Clip(0), 16);
            Wave(Clip(2), 24);
            Wave(Clip(4), 16);
            // Twelve bytes: a RIFF header with a WAVE form and no chunks after it, which is why
            // reading fails with "no format chunk".
            File.WriteAllBytes(Clip(5), new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 4, 0, 0, 0, (byte)'W', (byte)'A', (byte)'V', (byte)'E' });
            var s = new Session();
            string loaded = s.Do("wait 0.3");
            // 2000 samples at 8000 Hz make the 0.25 s.
            Assert.Contains("Reward sound 'cosmetic shop screen cosmetic reward common': 0.25s, 1 ch, 8000 Hz, loudness 0.50.", loaded);
            Assert.Contains("Reward sound 'cosmetic shop screen cosmetic reward rare': 0.25s, 1 ch, 8000 Hz, loudness 0.50.", loaded);
            Assert.Contains("Couldn't read " + Clip(5) + ": no format chunk", loaded);

            string played = s.Do(Note("Badge unlocked", "Alpha", "", 0) + "wait 0.3\n" + Note("Badge progress", "Bravo", "1/2", 2, ", true")
                + "wait 0.3\n" + Note("Badge unlocked", "Charlie", "", 2, ", false, 1") + "wait 0.3");
            Assert.Contains("[Sound] played 'cosmetic shop screen cosmetic reward common' at 0.80", played);
            Assert.Contains("[Sound] played 'tricycle glitch in01' at 0.80", played);
            // Charlie came quietly.
            Assert.Equal(2, AudioSource.Played.Count);
        }, ownFolder: true);

        [Fact]
        public void TestKeyShowsTheSample() => Sandbox.Run(() =>
        {
            var s = new Session();
            // F10 does nothing until Notifications/Test Key is set to it.
            Assert.DoesNotContain("MONSTER MAULER", s.Do("key F10\nwait 0.3\nscreen"));
            Assert.Contains("text \"MONSTER MAULER\"", s.Do("set Notifications/Test Key F10\nkey F10\nwait 0.3\nscreen"));
        });

        // A quarter second of a half-loud tone, mono, 8 kHz.
        private static void Wave(string path, int bits)
        {
            int n = 2000, step = bits / 8;
            var data = new byte[n * step];
            for (int i = 0; i < n; i++)
            {
                // A sine stepping 0.3 radians a sample, scaled to half the largest positive
                // sample: for 16 bits, 0.5 × 32767.
                long v = (long)(Math.Sin(i * 0.3) * 0.5 * ((1L << (bits - 1)) - 1));
                // Bytes go low first; shifting a negative long keeps its sign bits, so the top
                // byte carries the sign.
                for (int b = 0; b < step; b++) data[i * step + b] = (byte)(v >> (8 * b));
            }
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8);
            // The RIFF size counts everything after its first eight bytes: 4 for "WAVE", 24 for
            // the format chunk, 8 for the data header.
            w.Write(36 + data.Length);
            w.Write("WAVEfmt "u8);
            // A 16-byte format chunk: PCM (1), one channel, 8000 Hz, byte rate 8000 × step, block
            // align step, then bits per sample.
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(8000);
            w.Write(8000 * step);
            w.Write((short)step);
            w.Write((short)bits);
            w.Write("data"u8);
            w.Write(data.Length);
            w.Write(data);
        }
    }
}

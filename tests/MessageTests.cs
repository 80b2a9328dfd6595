/*
 * Checks that a host message sent under code 169 shows on screen and is gone after its time. An
 * empty message shows no text at all.
 */
using Xunit;

namespace BoxInfo.Tests
{
    public class MessageTests
    {
        [Fact]
        public void HostMessageShowsThenGoesAfterItsTime() => Sandbox.Run(() =>
        {
            var s = new Session();
            Assert.Contains("[Info:BoxInfo] BoxInfo 3.9.0 loaded.", s.Log);
            Assert.Contains("text \"Not there. Try the other wall.\"", s.Do("send 169 \"Not there. Try the other wall.\"\nwait 0.2\nscreen"));
            // 3.5 s and 0.03 s a character: 4.4 s for this one.
            Assert.DoesNotContain("text ", s.Do("wait 4.5\nscreen"));
            Assert.DoesNotContain("text ", s.Do("send 169 \"\"\nwait 0.5\nscreen"));
        });
    }
}

using System.Linq;
using KaleidescapeMediaInterface;
using Xunit;

namespace KaleidescapeMediaInterface.Tests
{
    public class CommandTests
    {
        // A reply line: the body, '/', and the sum of the character codes before the digits, mod 100.
        public static string reply(string body)
        {
            body += "/";
            return body + (body.Sum(c => (int)c) % 100).ToString("D2");
        }

        [Fact]
        public void parsesAReplyWithAValidChecksum()
        {
            var em = Command.parseCommandResponse(reply("01/1/000:UI_STATE:07:00:00:0:"));

            Assert.True(em.isvalidchecksum);
            Assert.Equal("01", em.deviceid);
            Assert.Equal("1", em.sequencenumber);
            Assert.Equal("000", em.statuscode);
            Assert.Equal("UI_STATE", em.messagename);
            Assert.Equal(new[] { "07", "00", "00", "0" }, em.responseparameters);
        }

        [Fact]
        public void rejectsAWrongChecksum()
        {
            var line = reply("01/1/000:FRIENDLY_NAME:Theater:");
            // The last two digits are replaced by (value+1) mod 100, so 99 wraps to 00 and the
            // line differs from the valid one only in its checksum.
            var wrong = line.Substring(0, line.Length - 2) + ((int.Parse(line.Substring(line.Length - 2)) + 1) % 100).ToString("D2");

            Assert.False(Command.validateChecksum(wrong));
            Assert.False(Command.parseCommandResponse(wrong).isvalidchecksum);
            // A checksum that is not digits must give false rather than throw.
            Assert.False(Command.validateChecksum("01/1/000:FRIENDLY_NAME:Theater:/xx"));
        }

        [Fact]
        public void unescapesColonsAndSlashesInAField()
        {
            // The verbatim string keeps the backslashes, so the escaped colons must not split the
            // URL into fields.
            var em = Command.parseCommandResponse(reply(@"01/1/000:CONTENT_DETAILS:10:Cover_URL:http\:\/\/player\:8080\/cover.png:"));

            Assert.True(em.isvalidchecksum);
            Assert.Equal(new[] { "10", "Cover_URL", "http://player:8080/cover.png" }, em.responseparameters);
            // Any other escaped character stands for itself.
            Assert.Equal("The 3d Man!", Command.parseCommandResponse(reply(@"01/1/000:CONTENT_DETAILS:2:Title:The 3\d Man\!:")).responseparameters[2]);
        }

        [Fact]
        public void leavesAReplyWithTooFewFieldsUnnamed()
        {
            // The reply has a status but no name: the parser must leave messagename null and the
            // parameters empty rather than fail.
            var em = Command.parseCommandResponse(reply("01/1/000:"));

            Assert.True(em.isvalidchecksum);
            Assert.Null(em.messagename);
            Assert.Empty(em.responseparameters);
        }

        [Fact]
        public void buildsACommandLine()
        {
            // The name is passed with its trailing colon, and the built line carries no checksum
            // or line end.
            Assert.Equal("01/1/GET_UI_STATE:", Command.buildCommandString("01", "1", "GET_UI_STATE:"));
        }
    }
}

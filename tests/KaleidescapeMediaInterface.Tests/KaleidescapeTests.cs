/*
 * Tests the Kaleidescape client in two ways: by passing parsed reply lines straight to inpectData,
 * and by connecting it to a PlayerStandIn player on a local port and waiting on its events. The
 * direct tests check two things: that a detail overview and its numbered fields end up in one
 * ContentDetails, and that playStatusChanged fires only when the status really changes. The
 * networked tests call listen before sending any request so that replies get read. They call
 * stoplistenanddisconnect in finally so that the thread and the player both end.
 */
using System;
using System.Linq;
using System.Threading;
using KaleidescapeMediaInterface;
using Xunit;

namespace KaleidescapeMediaInterface.Tests
{
    public class KaleidescapeTests
    {
        /// <summary>
        /// Builds the event args inpectData expects from one or more reply bodies, kept in the
        /// given order. Each body is made into a full reply by CommandTests.reply and then parsed
        /// by Command.parseCommandResponse.
        /// </summary>
        static dataRecievedEventArgs read(params string[] bodies)
        {
            var d = new dataRecievedEventArgs();
            d.eventMessage = bodies.Select(b => Command.parseCommandResponse(CommandTests.reply(b))).ToList();
            return d;
        }

        [Fact]
        public void fillsContentDetailsFromAnOverview()
        {
            // Nothing listens on the free port and listen is never called, so only inpectData is
            // exercised here.
            var k = new Kaleidescape("127.0.0.1", PluginRun.freePort());
            ContentDetails raised = null;
            k.contentDetailsChanged += (s, e) => raised = ((contentDetailsEventArgs)e).contentDetails;

            // The overview announces four fields. The Directors body is a verbatim string, so it
            // holds a literal backslash-r, which the test expects to split into two names.
            k.inpectData(read("01/1/000:CONTENT_DETAILS_OVERVIEW:4:26-0.0-S_c0000003:movies:",
                "01/1/000:CONTENT_DETAILS:1:Content_handle:26-0.0-S_c0000003:",
                "01/1/000:CONTENT_DETAILS:2:Title:The General:",
                "01/1/000:CONTENT_DETAILS:3:Year:1926:",
                @"01/1/000:CONTENT_DETAILS:4:Directors:Clyde Bruckman\rBuster Keaton:"));

            Assert.Same(k._contentdetails, raised);
            Assert.Equal("26-0.0-S_c0000003", raised.Content_handle);
            Assert.Equal("The General", raised.Title);
            Assert.Equal("1926", raised.Year);
            Assert.Equal(new[] { "Clyde Bruckman", "Buster Keaton" }, raised.Directors);
        }

        [Fact]
        public void raisesPlayStatusChangedOnlyForANewStatus()
        {
            var k = new Kaleidescape("127.0.0.1", PluginRun.freePort());
            var raised = 0;
            k.playStatusChanged += (s, e) => raised++;

            // The same status values arrive twice, first with "!" and then with "1" in the second
            // field, and the count stays at one, so a repeat is not taken as new.
            k.inpectData(read("01/!/000:PLAY_STATUS:2:1:1:5640:30:1:5640:30:"));
            k.inpectData(read("01/1/000:PLAY_STATUS:2:1:1:5640:30:1:5640:30:"));
            Assert.Equal(1, raised);
            Assert.Equal(playmode.playing, k._playstatus.mode);

            // Different values here give a second raise, and the new position of 31 seconds
            // replaces 30.
            k.inpectData(read("01/!/000:PLAY_STATUS:1:0:1:5640:31:1:5640:31:"));
            Assert.Equal(2, raised);
            Assert.Equal(31, k._playstatus.title_loc_secs);
        }

        [Fact]
        public void getContentBringsTheDetailsOfTheGivenTitle()
        {
            var player = new PlayerStandIn.PlayerStandIn(0, PluginRun.moviesFile);
            player.Start();
            var k = new Kaleidescape("127.0.0.1", player.Port);
            // The handler runs on the listen thread, so the test blocks on this event rather than
            // reading the result at once.
            var arrived = new ManualResetEvent(false);
            ContentDetails raised = null;
            k.contentDetailsChanged += (s, e) => { raised = ((contentDetailsEventArgs)e).contentDetails; arrived.Set(); };
            try
            {
                // Listening starts before any request. The UI state and play status are asked for
                // around getContent, so their replies arrive interleaved with the details.
                k.listen();
                k.updateUiState();
                k.getContent("26-0.0-S_c0000002");
                k.updatePlayStatus();

                Assert.True(arrived.WaitOne(TimeSpan.FromSeconds(10)));
                Assert.Equal("Nosferatu", raised.Title);
                Assert.Equal("26-0.0-S_c0000002", raised.Content_handle);
                // The replies read along with the details count as well.
                Assert.True(PluginRun.poll(() => k._uiState != null && k._playstatus != null, 10));
            }
            finally
            {
                k.stoplistenanddisconnect();
                player.Stop();
            }
        }

        [Fact]
        public void keepsListeningUntilStopped()
        {
            var player = new PlayerStandIn.PlayerStandIn(0, PluginRun.moviesFile);
            player.Start();
            var k = new Kaleidescape("127.0.0.1", player.Port);
            var thrown = false;
            // Throws from the handler once, on the first data, so the later polls show that the
            // listen thread carried on past the exception.
            k.dataRecieved += (s, e) => { if (!thrown) { thrown = true; throw new InvalidOperationException(); } };
            try
            {
                k.listen();
                k.updateUiState();
                Assert.True(PluginRun.poll(() => thrown, 10));
                k.updatePlayStatus();
                Assert.True(PluginRun.poll(() => k._playstatus != null, 10));

                // Where the listen thread ends after a stop, it doesn't connect again.
                k.stoplistenanddisconnect();
                // Calls the listen loop directly after a stop; it must return without opening a
                // new connection.
                k.listenfordata();
                Assert.False(k.isConnected());
            }
            finally
            {
                k.stoplistenanddisconnect();
                player.Stop();
            }
        }
    }
}

/*
 * Drives the kaleidescapeMediaInterface plug-in through PluginRun, which in most runs connects it
 * to a PlayerStandIn player serving PluginRun.moviesFile. It checks what the plug-in reports to a
 * host: settings, connection state, playback status, the now-playing title with its TMDb details,
 * artwork, progress and the library. Commands sent with run.send move the player, and replies come
 * back on another thread, so results are awaited with PluginRun.poll rather than read once. One
 * test runs Host.exe under mono as its own process to check that an unreachable player doesn't end
 * it. Files written to the plug-in folder or to a temp config folder are deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MediaPlayerInterface;
using MoviePosterCommon;
using Xunit;

namespace KaleidescapeMediaInterface.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// getConnectedHostProperties returns this once connected. testConnection reports the same
        /// three parts in a different order.
        /// </summary>
        const string hostProperties = "Movie Player Stand-In | Theater | 127.0.0.1";

        [Fact]
        public void readsItsSettingsAndFallsBackOnValuesThatDontParse()
        {
            // "high" and "ten" don't parse. The assertions show that priority falls back to 10,
            // that the raw "ten" stays in the settings list, and that the plug-in still reaches
            // the player.
            using (var run = new PluginRun(new Dictionary<string, string> { { "priority", "high" }, { "port", "ten" }, { "uselibrary", "True" } }, 10000))
            {
                Assert.True(run.plugin.isActive());
                Assert.True(run.plugin.getlistfromlibrary());
                Assert.Equal(10, run.plugin.getPriority());
                Assert.Contains(run.plugin.getSettings().settingsList, s => s.settingName == "port" && s.settingData == "ten");
                // getConnectedHostProperties is a task, so it is polled until the connection has
                // come up.
                Assert.True(PluginRun.poll(() => run.plugin.getConnectedHostProperties().Result == hostProperties));
            }
        }

        [Fact]
        public void reportsTheConnectedHostAndItsState()
        {
            connectionStatusEventArgs raised = null;
            using (var run = new PluginRun())
            {
                run.plugin.mediaPlayerConnectionStatusChanged += (s, e) => raised = (connectionStatusEventArgs)e;

                Assert.True(PluginRun.poll(() => run.plugin.getConnectedHostProperties().Result == hostProperties));
                Assert.True(raised.isConnected);
                Assert.Equal(hostProperties, raised.connectedHostProperties);
                Assert.NotNull(raised.icon);
            }
            using (var run = new PluginRun(withPlayer: false))
            {
                // raised still holds the first run's arguments, so isConnected being false below
                // shows that the event fired again for this run.
                run.plugin.mediaPlayerConnectionStatusChanged += (s, e) => raised = (connectionStatusEventArgs)e;

                // With no player reachable, the host properties are the empty string.
                Assert.Equal("", run.plugin.getConnectedHostProperties().Result);
                Assert.False(raised.isConnected);
                Assert.NotNull(raised.icon);
            }
            // The test host outlives an exception on another thread, where the host program ends, so
            // the host stand-in is started on the unreachable player as well.
            // It is set to scan the library on start as well.
            var config = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // A separate plug-in instance loads its default settings from the new folder. They are
            // written back with buildonnextrun set, so the host process also tries a library scan
            // when it starts.
            var configured = new kaleidescapeMediaInterface();
            configured.setPluginConfigLocation(config, 0);
            configured.loadSettings();
            Host.Host.writeSettings(configured.getSettings(), new Dictionary<string, string> { { "buildonnextrun", "True" } });
            // The arguments are Host.exe, the plug-in assembly, the config folder, the address and
            // a free port with nothing listening. Standard input and output are redirected so the
            // test can drive the process.
            var host = Process.Start(new ProcessStartInfo("mono", string.Join(" ", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Host.exe"), Path.Combine(PluginRun.pluginFolder, "KaleidescapeMediaInterface.dll"), config, "127.0.0.1", PluginRun.freePort())) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // After three seconds against the unreachable player, the process must still be
            // running.
            Thread.Sleep(3000);
            Assert.False(host.HasExited);
            host.StandardInput.WriteLine("host");
            host.StandardInput.WriteLine("quit");
            // "host" prints the connected host line, and it must be empty. The optional \r allows
            // either line ending in the output.
            Assert.Matches("(?m)^connected host: \r?$", host.StandardOutput.ReadToEnd());
            Directory.Delete(config, true);
        }

        [Fact]
        public void followsPlayPauseAndStop()
        {
            using (var run = new PluginRun())
            {
                var stopped = 0;
                run.plugin.PlaybackStopped += (s, e) => stopped++;
                Assert.True(run.ready());

                run.send("PLAY:");
                // The status is polled because PLAY takes effect only once the player's reply has
                // been read.
                Assert.True(PluginRun.poll(() => run.plugin.getPlaybackStatus() == playbackStatus.PLAYING));
                Assert.True(run.plugin.isMediaPlaying());
                run.send("PAUSE:");
                // Each poll awaits getPlayerProgress for up to ten seconds before reading the
                // status.
                Assert.True(PluginRun.poll(() => run.plugin.getPlayerProgress().Wait(10000) && run.plugin.getPlaybackStatus() == playbackStatus.PAUSED));
                run.send("STOP:");
                // getPlayerProgress raises PlaybackStopped too, so only what getPlaybackStatus raises
                // is counted.
                var raisedByStatus = 0;
                // Only the rise in stopped across the getPlaybackStatus call is counted. For
                // example, if progress raises once and status raises once, stopped goes up by 2
                // but raisedByStatus goes up by 1.
                Assert.True(PluginRun.poll(() =>
                {
                    run.plugin.getPlayerProgress().Wait();
                    var before = stopped;
                    var status = run.plugin.getPlaybackStatus();
                    raisedByStatus += stopped - before;
                    return status == playbackStatus.STOPPED;
                }));
                // The status call raises PlaybackStopped once on the change to STOPPED, and a
                // later call that finds it still stopped raises nothing.
                Assert.Equal(1, raisedByStatus);
                var after = stopped;
                Assert.Equal(playbackStatus.STOPPED, run.plugin.getPlaybackStatus());
                Assert.Equal(after, stopped);
            }
        }

        [Fact]
        public void reportsNothingPlayingUntilThePlayerHasAnswered()
        {
            using (var run = new PluginRun())
            {
                // Before any reply, the defaults read as not playing and STOPPED.
                Assert.False(run.plugin.isMediaPlaying());
                Assert.Equal(playbackStatus.STOPPED, run.plugin.getPlaybackStatus());
                // The power state it asks for lets the highlighted title come as well.
                Assert.True(PluginRun.poll(() => run.plugin.getPlaybackStatus() == playbackStatus.STOPPED && !string.IsNullOrEmpty(run.plugin.getNowPlaying().title)));

                run.send("PLAY:");
                Assert.True(PluginRun.poll(() => run.plugin.getPlaybackStatus() == playbackStatus.PLAYING));
            }
        }

        [Fact]
        public void givesTheNowPlayingTitleWithItsTmdbDetails()
        {
            var customIds = Path.Combine(PluginRun.pluginFolder, "custom_ids.xml");
            // Maps Metropolis (1927) to an IMDb id in the plug-in folder. The test expects that id
            // to come back together with TMDb id 653.
            File.WriteAllText(customIds, "<movies><movie><title>Metropolis</title><year>1927</year><id>tt0013442</id></movie></movies>");
            try
            {
                using (var run = new PluginRun())
                {
                    Assert.True(run.ready());
                    var custom = run.plugin.getNowPlaying();
                    Assert.Equal("Metropolis", custom.title);
                    Assert.Equal("tt0013442", custom.imdbid);
                    Assert.Equal(653, custom.tmdbid);
                    // Removed mid-test so that later lookups don't use it. The finally block
                    // deletes it again in case an assertion failed first, and File.Delete doesn't
                    // throw when the file is already gone.
                    File.Delete(customIds);

                    // Two DOWN commands move the highlight from the first title to The General.
                    run.send("DOWN:");
                    run.send("DOWN:");
                    Assert.True(PluginRun.poll(() => run.plugin.getNowPlaying().title == "The General"));
                    var pdo = run.plugin.getNowPlaying();
                    Assert.Equal(PosterDisplayHeader.NOW_PLAYING, pdo.header);
                    Assert.Equal(1926, pdo.year);
                    Assert.Equal(1.33, pdo.aspectRatio);
                    Assert.Equal("26-0.0-S_c0000003", pdo.filename);
                    Assert.Equal(961, pdo.tmdbid);
                    Assert.Equal("tt0017925", pdo.imdbid);
                    Assert.Equal("A train, a girl and a war.", pdo.tagline);
                    Assert.Equal("Buster Keaton Productions", pdo.studio);
                    Assert.Equal(1100, pdo.TmdbVoteCount);
                    Assert.Equal("/general_poster.png", pdo.thumbnail);
                    Assert.StartsWith("A railway engineer", pdo.plotOutline);
                }
            }
            finally
            {
                File.Delete(customIds);
            }
        }

        [Fact]
        public void getsArtworkFromTmdbOrFromThePlayersCover()
        {
            using (var run = new PluginRun())
            {
                Assert.True(run.ready());
                // With default settings, both a poster and a fanart image are returned.
                var tmdb = run.plugin.getNowPlayingArtwork();
                Assert.Equal(20, tmdb.posterImage.Width);
                Assert.Equal(32, tmdb.fanartImage.Width);

                // With getlocalart on, the poster comes from the player's cover, which is 27 wide,
                // and there is no fanart.
                run.writeSettings(new Dictionary<string, string> { { "getlocalart", "True" } });
                var local = run.plugin.getNowPlayingArtwork();
                Assert.Equal(27, local.posterImage.Width);
                Assert.Null(local.fanartImage);

                // Reads the private player field by reflection to swap in details with only a
                // title and year. With local art on, that gives no poster.
                var player = (Kaleidescape)typeof(kaleidescapeMediaInterface).GetField("player", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(run.plugin);
                player._contentdetails = new ContentDetails { Title = "Metropolis", Year = "1927" };
                Assert.Null(run.plugin.getNowPlayingArtwork().posterImage);
            }
        }

        [Fact]
        public void givesProgressFromThePlayStatus()
        {
            using (var run = new PluginRun())
            {
                Assert.True(run.ready());
                run.send("PLAY:");
                playerProgress pp = null;
                // Polls until playback has advanced, keeping the last progress read in pp.
                Assert.True(PluginRun.poll(() => (pp = run.plugin.getPlayerProgress().Result).progress > 0));
                // The span from start to finish is the title's full length, 153 minutes, and
                // progress stays below 1 while the title plays.
                Assert.Equal(TimeSpan.FromMinutes(153), pp.finishTime - pp.startTime);
                Assert.True(pp.progress < 1);
                Assert.Equal("26-0.0-S_c0000001", pp.file);
            }
        }

        /// <summary>
        /// The posterid values, in the order the library is expected to list them.
        /// </summary>
        static readonly string[] libraryIds = { "tt0017136", "tt0013442", "tt0017925" };

        [Fact]
        public void buildsTheLibraryByWalkingThePlayersList()
        {
            using (var run = new PluginRun())
            {
                List<posterListObject> raised = null;
                run.plugin.LibraryUpdated += (s, e) => raised = ((pluginLibraryEventArgs)e).library;

                // The command returns a summary string. The event and getPosterLibrary must agree
                // on the same three ids in the same order.
                Assert.Equal("Found 3 movies.", run.plugin.executeCommand("build_library", new string[0]));
                Assert.Equal(libraryIds, raised.Select(p => p.posterid));
                Assert.Equal(libraryIds, run.plugin.getPosterLibrary().Select(p => p.posterid));
                Assert.Equal("Kaleidescape", raised[0].source);
            }
            // A player that was unreachable when the plug-in started is scanned once it is up.
            var port = PluginRun.freePort();
            // The port setting points at a free port. The player is started there only after two
            // seconds, so the plug-in starts with nothing to reach.
            using (var run = new PluginRun(new Dictionary<string, string> { { "port", port.ToString() } }, withPlayer: false))
            {
                Thread.Sleep(2000);
                var player = new PlayerStandIn.PlayerStandIn(port, PluginRun.moviesFile);
                player.Start();
                try
                {
                    Assert.True(PluginRun.poll(() => run.plugin.getConnectedHostProperties().Result == hostProperties));
                    // Runs the scan on a task so that a hang fails after 90 seconds instead of
                    // blocking the test.
                    var scan = Task.Run(() => run.plugin.executeCommand("build_library", new string[0]));
                    Assert.True(scan.Wait(TimeSpan.FromSeconds(90)));
                    Assert.Equal("Found 3 movies.", scan.Result);
                }
                finally
                {
                    player.Stop();
                }
            }
        }

        [Fact]
        public void buildsTheLibraryOnStartWhenAskedToOnTheNextRun()
        {
            List<posterListObject> raised = null;
            var updated = new ManualResetEvent(false);
            // With buildonnextrun set, the scan runs on start without any command. The handler
            // signals the event so the test can wait for up to 90 seconds.
            using (var run = new PluginRun(new Dictionary<string, string> { { "buildonnextrun", "True" } }))
            {
                run.plugin.LibraryUpdated += (s, e) => { raised = ((pluginLibraryEventArgs)e).library; updated.Set(); };

                Assert.True(updated.WaitOne(TimeSpan.FromSeconds(90)));
                Assert.Equal(libraryIds, raised.Select(p => p.posterid));
            }
        }

        [Fact]
        public void testsAConnectionToTheGivenPlayer()
        {
            using (var run = new PluginRun())
            {
                connectionStatusEventArgs raised = null;
                run.plugin.testMediaPlayerConnectionStatusChanged += (s, e) => raised = (connectionStatusEventArgs)e;

                // Tests the current settings and raises the test event with the same message as
                // the result.
                var result = run.plugin.testConnection(run.plugin.getSettings());
                Assert.True(result.success);
                Assert.Equal("Theater | Movie Player Stand-In | 127.0.0.1", result.message);
                Assert.True(raised.isConnected);
                Assert.Equal(result.message, raised.connectedHostProperties);

                // Edits the live settings object to point at a free port. The next test then fails
                // with an empty message and a not-connected event.
                run.plugin.getSettings().settingsList.First(s => s.settingName == "port").settingData = PluginRun.freePort().ToString();
                result = run.plugin.testConnection(run.plugin.getSettings());
                Assert.False(result.success);
                Assert.Equal("", result.message);
                Assert.False(raised.isConnected);
            }
        }
    }
}

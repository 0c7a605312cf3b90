/*
 * End-to-end checks of the garage side of the mod. Each test builds a newline-separated command
 * script and hands it to Run, which plays it in a fresh host process. The test then looks for
 * expected text in the console output, in the mod's log file or in the status lines. Unless
 * waitReady is false, Run first waits for the ready message, so the commands start only after
 * boot.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace OnlineWorkshops.Tests
{
    public class GarageTests
    {
        /// <summary>
        /// Teleports the player to the car meet and spawns an adder under them; StartTuning refuses
        /// a player on foot, so sessions there need both lines first.
        /// </summary>
        const string AtCarMeet = "goto -2169.8 1155.8 -25\nvehicle adder\n";
        const string StartAtCarMeet = "console CarmodGarage.StartTuning(CarmodGarage.VariationCarMeet)\n";

        [Theory]
        [InlineData(false, "edition = Legacy, target script = personal_carmod_shop")]
        [InlineData(true, "edition = Enhanced, target script = car_meet_carmod")]
        public void BootPatchesEverySiteAndASecondStartPatchesFromTheCache(bool enhanced, string edition)
        {
            var first = new Run("status", enhanced);
            Assert.Contains("Initializing MP script", first.Output);
            Assert.Contains("[notification] ~g~Online Workshops ready", first.Output);
            Assert.Contains(edition, first.Log);
            // Ten sites are patched per boot; the reload test expects twenty because the boot and
            // the re-patch each log ten.
            Assert.Equal(10, Regex.Matches(first.Log, ": patched @0x").Count);
            Assert.Contains("cache saved", first.Log);

            // Passing first.Dir points the second process at the same log folder, so it finds the
            // saved cache and must not log auto-patching again.
            var second = new Run("status", enhanced, first.Dir);
            Assert.Contains("Online Workshops ready", second.Output);
            Assert.DoesNotContain("auto-patching", second.Log);
        }

        [Fact]
        public void AReloadedProgramIsPatchedAgain()
        {
            var run = new Run("reload-script\nwaitfor Online Workshops ready");
            Assert.Contains("bytecode reloaded without patches (savegame?) - re-patching", run.Log);
            Assert.Equal(20, Regex.Matches(run.Log, ": patched @0x").Count);
        }

        [Fact]
        public void StartTuningIsRefusedBeforeBootAndOnFootThenOpensTheShop()
        {
            // waitReady is false, so the first StartTuning lands before boot and is refused. After
            // the ready message the player leaves the vehicle and is refused again. Only after
            // wait 100 and the car meet setup does the third call reach browse=2.
            var run = new Run("vehicle adder\n" + StartAtCarMeet + "waitfor Online Workshops ready\nexit\n" + StartAtCarMeet + "wait 100\n" + AtCarMeet + StartAtCarMeet + "waitfor browse=2\nstatus", waitReady: false);
            Assert.Contains("tuning is not ready yet", run.Log);
            Assert.Contains("get in a vehicle - tuning works on the player's vehicle", run.Log);
            Assert.Contains("=18 - args arrived", run.Log);
            Assert.Contains("statics @0x", run.Log);
            Assert.Contains("stage=4 browse=2", run.Status);
            Assert.Contains("shop=45 var=18 ", run.Status);
            Assert.Contains("pinned=tr_tuner_car_meet", run.Status);
        }

        [Fact]
        public void StopTuningEndsTheSessionAndTheNextOneWorks()
        {
            // StopTuning must tear the session down to no threads and no pinned interior, and a
            // second StartTuning in the same process must then open the shop again.
            var run = new Run(AtCarMeet + StartAtCarMeet + "waitfor browse=2\nconsole CarmodGarage.StopTuning()\nwaitfor threads=0 pinned=none\n" + StartAtCarMeet + "waitfor browse=2\nstatus");
            Assert.Contains("shop exit complete - terminating personal_carmod_shop", run.Log);
            Assert.Contains("session ended", run.Log);
            Assert.Contains("stage=4 browse=2", run.Status);
            Assert.Contains("pinned=tr_tuner_car_meet", run.Status);
        }

        [Fact]
        public void HaoIsPutBackAtHisAnchorAfterFallingThroughTheFloorAndFrozenWhileThePlayerIsAway()
        {
            // wait 1200 gives the mod time to notice and restore the dropped keeper before status.
            // goto 0 0 70 moves the player away so the keeper gets frozen, which the status
            // printed after abort must show.
            var run = new Run(AtCarMeet + StartAtCarMeet + "waitfor browse=2\ndrop-keeper\nwait 1200\nstatus\nexit\ngoto 0 0 70\nwaitfor (frozen)");
            Assert.Contains("Hao fell through the floor, restored", run.Log);
            Assert.Contains("keeper=X:-2165.8 Y:1157.8 Z:-25 pinned", run.Output);
            Assert.Contains("keeper=X:-2165.8 Y:1157.8 Z:-25 (frozen)", run.Aborted);
        }

        [Fact]
        public void AFailedBootNoticesAndRestartRunsTheChainAgain()
        {
            // waitReady is false because, with the ysc removed, the ready message cannot come
            // until restore-script and Restart run the chain again.
            var run = new Run("remove-script\nwaitfor ysc not found\nrestore-script\nconsole CarmodGarage.Restart()\nwaitfor Online Workshops ready", waitReady: false);
            Assert.Contains("[notification] ~r~Workshops: personal_carmod_shop.ysc not found | ~s~CarmodGarage.Restart() - to retry", run.Output);
            Assert.Contains("Workshops: restarting the chain", run.Log);
            Assert.Contains("[notification] ~g~Online Workshops ready", run.Output);
        }

        [Fact]
        public void QuitDuringASessionLeavesTheShopInBailAndReleasesTheInterior()
        {
            // The session is open when quit arrives; Aborted reads the status printed after the
            // scripts were aborted, where browse has moved to 8 and the interior is no longer
            // pinned.
            var run = new Run(AtCarMeet + StartAtCarMeet + "waitfor browse=2\nstatus");
            Assert.Contains("stage=4 browse=8", run.Aborted);
            Assert.Contains("pinned=none", run.Aborted);
        }

        [Fact]
        public void ReportSpotAndWhereDidFilesGoTellThePlaceAndTheDataFolderAndAWrongNameOnlyPrintsAnError()
        {
            // ReportSpots does not exist, so RunConsole prints an error naming the empty argument
            // list. WhereDidFilesGo prints the folder that Run passed as WORKSHOPS_LOG_DIR.
            var run = new Run("goto -1266.8 -3014.8 -49\nconsole CarmodGarage.ReportSpot()\nconsole CarmodGarage.ReportSpots()\nconsole CarmodGarage.WhereDidFilesGo()\nwait 100");
            Assert.Contains("spot: ped @ X:-1266.8 Y:-3014.8 Z:-49 head=0.0 int=260353 room=-25693127 hangarRoom=True smugAtCoords=260353", run.Log);
            Assert.Contains("[console] error: no public static CarmodGarage.ReportSpots takes ()\n", run.Output);
            Assert.Contains("[console] USING " + run.Dir, run.Output);
        }
    }
}

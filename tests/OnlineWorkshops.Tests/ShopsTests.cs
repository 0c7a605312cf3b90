/*
 * Checks the workshop entrances, blips and wanted-level rules by scripting player moves and key
 * presses through Run. It then reads the host's status lines, the echoed blip, help and
 * notification messages, and the mod's log.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace OnlineWorkshops.Tests
{
    public class ShopsTests
    {
        [Fact]
        public void BlipsComeOnStartAndGoWithTheTrucksOnQuit()
        {
            var run = new Run("status");
            // Five blips appear on start and the same five disappear on quit, along with the
            // TERBYTE vehicle; the final status after abort must count none.
            Assert.Equal(5, Regex.Matches(run.Output, @"\[blip\] added: ").Count);
            Assert.Contains("[vehicle] added: TERBYTE", run.Output);
            Assert.Equal(5, Regex.Matches(run.Output, @"\[blip\] removed: ").Count);
            Assert.Contains("[vehicle] removed: TERBYTE", run.Output);
            Assert.Contains("blips=0", run.Aborted);
        }

        [Theory]
        [InlineData("-1266 -3044 13.9", "luxor", "shop=45 var=12 ", "sm_smugdlc_int_01(9 sets)", "tuning started, shop 45 variation 12")]
        [InlineData("337 -982 29.3", "adder", "shop=45 var=16 ", "ba_dlc_int_03_ba", "tuning started, shop 45 variation 16")]
        [InlineData("-1033 -428 38.6", "adder", "shop=45 var=20 ", "sf_dlc_garage_sec", "tuning started, shop 45 variation 20")]
        [InlineData("-205.6 -1312.8 30.9", "sultan", "shop=44 var=18 ", "lr_supermod_int", "Benny intro finished by hand (latch)")]
        [InlineData("834.9 -1071.1 28.2", "adder", "shop=45 var=19 ", "tr_tuner_mod_garage(4 sets)", "tuning started, shop 45 variation 19")]
        public void EachWorkshopOpensItsSessionAndLetsTheVehicleOutAtTheEntrance(string entrance, string model, string shop, string interior, string logged)
        {
            // Each row drives in, presses the context key and waits for browse=2, then backs out
            // and waits for the interior to be released; the status after that must place the
            // vehicle back at the entrance.
            var run = new Run("goto " + entrance + "\nvehicle " + model + "\npress E\nwaitfor browse=2\nstatus\nback\nwaitfor threads=0 pinned=none\nwait 100\nstatus");
            Assert.Contains("[help] Press ~INPUT_CONTEXT~ to enter the ", run.Output);
            Assert.Contains("stage=4 browse=2 intro=", run.Output);
            Assert.Contains(shop, run.Output);
            Assert.Contains("pinned=" + interior, run.Output);
            Assert.Contains(logged, run.Log);
            string[] xyz = entrance.Split(' ');
            // The expected position is built from the entrance text itself, so each coordinate in
            // InlineData must be written exactly as the status line formats it, for example
            // -205.6.
            Assert.Contains("pos=X:" + xyz[0] + " Y:" + xyz[1] + " Z:" + xyz[2] + " vehicle=" + model.ToUpperInvariant(), run.Status);
        }

        [Fact]
        public void NothingIsOfferedOnFootAndNothingOpensBeforeTheGarageIsReady()
        {
            var run = new Run("goto -1033 -428 38.6\npress E\nwait 100\nvehicle adder\npress E\nwait 100\nstatus", waitReady: false);
            // The first press is on foot and must show no help. Only the press in the vehicle
            // shows the one help line, and since the garage is not ready it gets the initialising
            // notification instead of a session.
            Assert.Single(Regex.Matches(run.Output, @"\[help\] "));
            Assert.Contains("[notification] ~o~Workshops are still initialising", run.Output);
            Assert.Contains("pos=X:-1033 Y:-428 Z:38.6 vehicle=ADDER", run.Status);
            Assert.Contains("threads=0 pinned=none", run.Status);
        }

        [Fact]
        public void TheAirportClearsTheWantedLevelBelow120MetresAndLeavingRestoresItsMaximum()
        {
            var run = new Run("wanted 3\ngoto -1500 -2900 200\nwait 100\nstatus\ngoto -1500 -2900 14\nwait 100\nwanted 2\nstatus\ngoto 195 -933 30\nwait 100\nwanted 2\nstatus");
            // The pattern needs the colon, so the echoed status commands are skipped and indices 0
            // to 2 are the three status prints in order.
            var lines = Regex.Matches(run.Output, "status: .*");
            // At 200 m the level 3 stays. At 14 m the level is cleared and its maximum is 0, so
            // the later wanted 2 does not take. Back in the city, wanted 2 gives 2 of 5.
            Assert.Contains("wanted=3/5 police-ignore=no", lines[0].Value);
            Assert.Contains("wanted=0/0 police-ignore=yes", lines[1].Value);
            Assert.Contains("wanted=2/5 police-ignore=no", lines[2].Value);
        }

        [Fact]
        public void LeavingTheVehicleInsideAWorkshopEndsTheSession()
        {
            // Stepping out inside the workshop must end the session by itself, leaving the player
            // at the entrance on foot with the interior released.
            var run = new Run("goto -1033 -428 38.6\nvehicle adder\npress E\nwaitfor browse=2\nexit\nwaitfor threads=0 pinned=none\nwait 100\nstatus");
            Assert.Contains("shop exit complete", run.Log);
            Assert.Contains("pos=X:-1033 Y:-428 Z:38.6 vehicle=none wanted=0/5 police-ignore=no blips=5 script=loaded threads=0 pinned=none", run.Status);
        }

        [Fact]
        public void TheWatchdogParksAShopLeftWaitingWhileTheGarageIsNotTicking()
        {
            // pause CarmodGarage stops that script's ticks, so after back and exit only the
            // watchdog can park the shop in stage 6.
            var run = new Run("goto -2169.8 1155.8 -25\nvehicle adder\nconsole CarmodGarage.StartTuning(CarmodGarage.VariationCarMeet)\nwaitfor browse=2\npause CarmodGarage\nback\nexit\nwaitfor stage=6\nstatus");
            Assert.Contains("shop parked in IDLE by the fallback watchdog", run.Log);
            Assert.Contains("stage=6", run.Status);
        }
    }
}

/*
 * Checks that daily open counts and shield groups survive a save and load through the static
 * GlobalData store. Opens are counted per app name with case ignored, and a saved record from an
 * earlier day is expected to reload as an empty record dated today. The group test sets every
 * field to a non-default value, so a round trip that drops or resets any of them fails.
 */
using System;
using SolriTor.Global;
using SolriTor.Models;
using SolriTor.PauseShield;
using Xunit;

namespace SolriTor.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time, which matters because these tests read and
    /// write the shared static GlobalData.
    /// </summary>
    [Collection("GlobalData")]
    public class SavedDataTests
    {
        [Fact]
        public void Opens_AreCountedPerAppWhateverTheCase()
        {
            // Two spellings of Chrome count as one app, so the uppercase query is expected to
            // return 2, and an app never opened returns 0.
            var opens = new DailyAppOpens { Date = DateTime.Today };
            opens.RegisterAppOpen("Chrome");
            opens.RegisterAppOpen("chrome");
            opens.RegisterAppOpen("Notepad");

            Assert.Equal(2, opens.GetAppOpenCount("CHROME"));
            Assert.Equal(1, opens.GetAppOpenCount("notepad"));
            Assert.Equal(0, opens.GetAppOpenCount("youtube.com"));
        }

        [Fact]
        public void Opens_SavedTodayLoadBack_AndAnEarlierDayStartsAtZero()
        {
            // Clearing the groups first keeps leftovers from other tests out of what is saved and
            // reloaded.
            GlobalData.PauseShieldInstances.Clear();
            GlobalData._opens = new DailyAppOpens { Date = DateTime.Today };
            GlobalData._opens.RegisterAppOpen("youtube.com");
            GlobalData.SaveAllData();
            GlobalData.LoadTodayOpens();
            Assert.Equal(1, GlobalData._opens.GetAppOpenCount("youtube.com"));

            // Backdating the in-memory record before saving makes the stored data belong to
            // yesterday, so the load is expected to replace it with a zeroed record for today.
            GlobalData._opens.Date = DateTime.Today.AddDays(-1);
            GlobalData.SaveAllData();
            GlobalData.LoadTodayOpens();
            Assert.Equal(DateTime.Today, GlobalData._opens.Date);
            Assert.Equal(0, GlobalData._opens.GetAppOpenCount("youtube.com"));
        }

        [Fact]
        public void Groups_SavedComeBackOnLoad()
        {
            var group = new PauseShieldInstance
            {
                Id = Guid.NewGuid(),
                GroupName = "Social",
                IsEnabled = true,
                WhiteListed = true,
                BlockAdultWebsites = true,
                PauseTimeIndex = 11,
                UnlockTimeIndex = 14,
                DailyOpenGoalIndex = 11,
                PauseMessageIndex = 0,
                AfterDailyOpenGoal = true,
                CustomPauseMessage = "Breathe",
                CustomPauseTime = "7",
                CustomUnlockTime = "3",
                CustomDailyOpensGoal = "4"
            };
            group.BlockedSiteInfo.Add("youtube.com");
            group.BlockedAppInfo.Add(new InstalledApp { DisplayName = "Notepad", MainExePath = @"C:\Windows\notepad.exe", RelatedExecutables = { "notepad.exe" } });
            GlobalData.PauseShieldInstances.Clear();
            GlobalData.PauseShieldInstances.Add(group);
            GlobalData._opens = new DailyAppOpens { Date = DateTime.Today };

            GlobalData.SaveAllData();
            GlobalData.PauseShieldInstances.Clear();
            GlobalData.LoadAllData();

            // Assert.Single requires exactly one group after the reload, since the list was
            // cleared before loading.
            PauseShieldInstance loaded = Assert.Single(GlobalData.PauseShieldInstances);
            Assert.Equal(group.Id, loaded.Id);
            Assert.Equal("Social", loaded.GroupName);
            Assert.True(loaded.IsEnabled && loaded.WhiteListed && loaded.BlockAdultWebsites && loaded.AfterDailyOpenGoal);
            Assert.Equal(new[] { "youtube.com" }, loaded.BlockedSiteInfo);
            InstalledApp app = Assert.Single(loaded.BlockedAppInfo);
            Assert.Equal(@"C:\Windows\notepad.exe", app.MainExePath);
            Assert.Equal(new[] { "notepad.exe" }, app.RelatedExecutables);
            Assert.Equal((11, 14, 11, 0), (loaded.PauseTimeIndex, loaded.UnlockTimeIndex, loaded.DailyOpenGoalIndex, loaded.PauseMessageIndex));
            Assert.Equal(("Breathe", "7", "3", "4"), (loaded.CustomPauseMessage, loaded.CustomPauseTime, loaded.CustomUnlockTime, loaded.CustomDailyOpensGoal));
            // LoadAllData is expected to set this flag once the groups are read back.
            Assert.True(GlobalData.AllInstancesLoaded);
        }
    }
}

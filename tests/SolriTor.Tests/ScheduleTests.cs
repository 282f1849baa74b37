/*
 * Checks how GlobalData.IsEnabled combines a group's on switch with its schedule, and how
 * ScheduleInterval.Contains assigns the after-midnight part of an overnight window to the day it
 * started. Windows are built relative to the current clock time rather than fixed hours, and days
 * are chosen relative to today.
 */
using System;
using SolriTor.Global;
using SolriTor.Models;
using SolriTor.PauseShield;
using Xunit;

namespace SolriTor.Tests
{
    public class ScheduleTests
    {
        /// <summary>
        /// Returns the minute of the day nMinutes from now, wrapped into 0 to 1439; the second
        /// modulo handles negatives, so at 00:10 an offset of -30 gives -20, then 1420, which is
        /// 23:40.
        /// </summary>
        private static int MinutesFromNow(int nMinutes)
        {
            DateTime now = DateTime.Now;
            return ((now.Hour * 60 + now.Minute + nMinutes) % 1440 + 1440) % 1440;
        }

        /// <summary>
        /// Builds a group with one bucket holding one interval from nStartMinute to nEndMinute,
        /// with bAlwaysActive passed as the interval's fourth constructor argument.
        /// </summary>
        private static PauseShieldInstance Group(bool bEnabled, bool bAlwaysActive, int nStartMinute, int nEndMinute)
        {
            return new PauseShieldInstance
            {
                IsEnabled = bEnabled,
                ScheduleBucket =
                {
                    new ScheduleBucket { Intervals = { new ScheduleInterval(null, (ushort)nStartMinute, (ushort)nEndMinute, bAlwaysActive) } }
                }
            };
        }

        [Fact]
        public void IsEnabled_FollowsTheSwitchAndTheSchedule()
        {
            int nOutsideStart = MinutesFromNow(30);
            int nOutsideEnd = MinutesFromNow(60);

            // The switch wins: a disabled group is off even when its interval is always active,
            // while an always-active interval is on even when now lies outside its window.
            Assert.False(GlobalData.IsEnabled(Group(false, true, 0, 0)));
            Assert.True(GlobalData.IsEnabled(Group(true, true, nOutsideStart, nOutsideEnd)));
            Assert.True(GlobalData.IsEnabled(Group(true, false, MinutesFromNow(-30), MinutesFromNow(30))));
            Assert.False(GlobalData.IsEnabled(Group(true, false, nOutsideStart, nOutsideEnd)));

            PauseShieldInstance dayOff = Group(true, false, MinutesFromNow(-30), MinutesFromNow(30));
            // DaysActive is indexed by the DayOfWeek number, Sunday being 0, so clearing today
            // turns off a window that covers the current time.
            dayOff.ScheduleBucket[0].Intervals[0].DaysActive[(int)DateTime.Now.DayOfWeek] = false;
            Assert.False(GlobalData.IsEnabled(dayOff));
        }

        [Fact]
        public void IsEnabled_WindowOverMidnight()
        {
            // Start after end: the window runs from start to midnight and on to end.
            Assert.True(GlobalData.IsEnabled(Group(true, false, MinutesFromNow(60), MinutesFromNow(30))));
            // This window runs from half an hour ahead, past midnight, to half an hour ago, so now
            // falls in the one-hour gap.
            Assert.False(GlobalData.IsEnabled(Group(true, false, MinutesFromNow(30), MinutesFromNow(-30))));

            // After midnight, the window counts for the day it started on.
            PauseShieldInstance afterMidnight = Group(true, false, 23 * 60 + 59, MinutesFromNow(1));
            // (nToday + 6) % 7 is yesterday's index, Sunday 0 giving Saturday 6; with only
            // yesterday active, the current time in the after-midnight part is expected to count,
            // and with only today active it is not.
            int nToday = (int)DateTime.Now.DayOfWeek;
            for (int i = 0; i < 7; i++)
            {
                afterMidnight.ScheduleBucket[0].Intervals[0].DaysActive[i] = i == (nToday + 6) % 7;
            }
            Assert.True(GlobalData.IsEnabled(afterMidnight));
            afterMidnight.ScheduleBucket[0].Intervals[0].DaysActive[(nToday + 6) % 7] = false;
            afterMidnight.ScheduleBucket[0].Intervals[0].DaysActive[nToday] = true;
            Assert.False(GlobalData.IsEnabled(afterMidnight));
        }

        [Fact]
        public void Contains_EarlyMorningOfOvernightIntervalCountsForThePreviousDay()
        {
            // 22:00 to 06:00, on Mondays only. 2026-12-14 is a Monday.
            var interval = new ScheduleInterval(null, 22 * 60, 6 * 60, false);
            for (int i = 0; i < 7; i++)
            {
                interval.DaysActive[i] = i == (int)DayOfWeek.Monday;
            }

            // 23:00 on the Monday and 03:00 the next morning both belong to Monday's window, while
            // 03:00 on the Monday belongs to Sunday's and noon on Tuesday is outside the hours.
            Assert.True(interval.Contains(new DateTime(2026, 12, 14, 23, 0, 0)));
            Assert.True(interval.Contains(new DateTime(2026, 12, 15, 3, 0, 0)));
            Assert.False(interval.Contains(new DateTime(2026, 12, 14, 3, 0, 0)));
            Assert.False(interval.Contains(new DateTime(2026, 12, 15, 12, 0, 0)));
        }
    }
}

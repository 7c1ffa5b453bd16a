/*
 * Checks how MonthCycle maps a date to the period that contains it, how periods step forward and
 * back, and how cycles and periods are written as text.
 */
using System;
using Sytetro.welneTiaCore.PeriodCycleUtility;
using Xunit;

namespace CALLANO.Tests
{
    public class PeriodCycleTests
    {
        [Fact]
        public void QuarterlyPeriodAndItsNeighbours()
        {
            // Start months 1, 4, 7 and 10 give quarters. 20 May 2024 falls after the April start
            // and before July, so Begin is 1 April.
            var cycle = new MonthCycle(new[] { 1, 4, 7, 10 }, 0, 1);
            var period = cycle.ComputePeriod(new DateTime(2024, 5, 20));

            Assert.Equal(new DateTime(2024, 4, 1), period.Begin);
            Assert.Equal(new DateTime(2024, 5, 1), period.Deadline);
            Assert.Equal(new DateTime(2024, 7, 1), period.NextPeriod().Begin);
            // Two steps back from April 2024 cross the year: July 2023, then October 2023.
            Assert.Equal(new DateTime(2023, 10, 1), period.PrevPeriod(2).Begin);
            Assert.Equal("2024年4-6月", period.ToString());
            // With true, the result is the period after the one that holds the date: July instead
            // of April.
            Assert.Equal(new DateTime(2024, 7, 1), cycle.ComputePeriod(new DateTime(2024, 5, 20), true).Begin);
        }

        [Fact]
        public void YearlyCycleStepsByTwelveMonths()
        {
            // A single start month makes each period a whole year, so neighbours are twelve months
            // apart.
            var period = new MonthCycle(new[] { 1 }, 0, 1).ComputePeriod(new DateTime(2024, 5, 20));

            Assert.Equal(new DateTime(2025, 1, 1), period.NextPeriod().Begin);
            Assert.Equal(new DateTime(2023, 1, 1), period.PrevPeriod().Begin);
            Assert.Equal("2024年1-12月", period.ToString());
        }

        [Fact]
        public void CycleTextRoundTrip()
        {
            var cycle = new MonthCycle(new int[0], 0, 1);
            cycle.FromString("147a,-1");

            Assert.Equal("147A,-1", cycle.ToString());
            Assert.Equal("2024年3-5月", cycle.ComputePeriod(new DateTime(2024, 5, 20)).ToString());
        }
    }
}

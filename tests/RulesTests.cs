/*
 * Unit tests for the run rules: RunState's activation bookkeeping and pending pursuer waves, and
 * MassStep's height update.
 */
using System.Linq;
using StationMap;
using Xunit;

namespace Tests
{
    public class RulesTests
    {
        [Fact]
        public void RunState_refuses_ids_outside_1_to_15_and_ids_taken_twice()
        {
            RunState run = new RunState();
            // 0 and 16 lie just outside the accepted 1..15 range and 15 is its top edge; a second
            // Activate of the same id returns false and leaves Count at 1.
            Assert.False(run.Activate(0));
            Assert.False(run.Activate(16));
            Assert.True(run.Activate(15));
            Assert.False(run.Activate(15));
            Assert.True(run.IsActivated(15));
            Assert.False(run.IsActivated(1));
            Assert.Equal(1, run.Count);
            run.Reset();
            Assert.Equal(0, run.Count);
            Assert.True(run.Activate(15));
        }

        [Fact]
        public void RunState_is_complete_only_with_all_15()
        {
            RunState run = new RunState();
            for (int id = 1; id <= 14; id++) run.Activate(id);
            Assert.False(run.Complete);
            run.Activate(15);
            Assert.True(run.Complete);
        }

        [Fact]
        public void RunState_pending_waves_follow_the_count_until_acknowledged()
        {
            RunState run = new RunState();
            // Wave 0 is pending before any activation, and reached thresholds (2 and 8 after 8
            // activations) stay pending until acknowledged; Reset brings back only wave 0.
            Assert.Equal(new[] { 0 }, run.PendingPursuers().ToArray());
            run.AcknowledgePursuer(0);
            Assert.Empty(run.PendingPursuers());
            for (int id = 1; id <= 8; id++) run.Activate(id);
            Assert.Equal(new[] { 2, 8 }, run.PendingPursuers().ToArray());
            run.AcknowledgePursuer(8);
            Assert.Equal(new[] { 2 }, run.PendingPursuers().ToArray());
            for (int id = 9; id <= 12; id++) run.Activate(id);
            Assert.Equal(new[] { 2, 12 }, run.PendingPursuers().ToArray());
            run.Reset();
            Assert.Equal(new[] { 0 }, run.PendingPursuers().ToArray());
        }

        [Fact]
        public void MassStep_rises_is_pumped_down_and_stops_at_the_floor()
        {
            // The expectations fit current + rate × time − pump, held at the floor: −12 + 0.25 × 2
            // = −11.5, pumping 2 more gives −13.5, and −56 + 0.5 − 5 = −60.5 stops at −57.
            Assert.Equal(-11.5f, MassStep.Next(-12f, 0.25f, 2f, 0f, -57f), 4);
            Assert.Equal(-13.5f, MassStep.Next(-12f, 0.25f, 2f, 2f, -57f), 4);
            Assert.Equal(-57f, MassStep.Next(-56f, 0.25f, 2f, 5f, -57f), 4);
        }
    }
}

/*
 * Exercises the timer-driven service base class and the stopwatch by timing. A counting subclass
 * records each run and can be made to throw on its first runs or to take a set time. The tests
 * start, pause, continue, stop, restart and dispose it, then read the run count after sleeps that
 * are long enough for the 100 ms interval to fire several times, or to show that no run came.
 */
using System.Threading;
using VelroVia.API;
using VelroVia.API.Diagnostics;
using Xunit;

namespace Tests
{
    public class VelroViaTests
    {
        class CountingService : EvmeriaService
        {
            /// <summary>
            /// Throws is how many of the first runs fail. Each run decrements it and throws while
            /// the result is still 0 or more, so Throws = 1 makes run 1 throw and lets run 2 go on.
            /// WorkMs is how long each run sleeps.
            /// </summary>
            public int Runs, Throws, WorkMs;
            protected override void DoWork()
            {
                Interlocked.Increment(ref Runs);
                if (Interlocked.Decrement(ref Throws) >= 0)
                    throw new System.InvalidOperationException("run failed");
                Thread.Sleep(WorkMs);
                base.DoWork();
            }
        }

        [Fact]
        public void ServiceRunsPausesContinuesAndStops()
        {
            using (var service = new CountingService { TimerInterval = 100 })
            {
                service.StartService();
                Thread.Sleep(1600);
                Assert.True(service.Runs >= 3, "runs after start: " + service.Runs);

                service.PauseService();
                // The wait lets a run already under way finish before the count is taken, so the
                // next 500 ms must add none.
                Thread.Sleep(150);
                int paused = service.Runs;
                Thread.Sleep(500);
                Assert.Equal(paused, service.Runs);

                service.ContinueService();
                Thread.Sleep(600);
                Assert.True(service.Runs > paused + 1, "runs after continue: " + service.Runs);

                service.StopService();
                Thread.Sleep(150);
                int stopped = service.Runs;
                Thread.Sleep(500);
                Assert.Equal(stopped, service.Runs);
            }
        }

        static void WaitForRuns(CountingService service, int runs)
        {
            // Polls every 50 ms at most 100 times, about 5 s, then asserts, so a slow machine gets
            // time but a stuck service still fails.
            for (int i = 0; i < 100 && service.Runs < runs; i++) Thread.Sleep(50);
            Assert.True(service.Runs >= runs, "runs: " + service.Runs);
        }

        [Fact]
        public void FailedRunIsRescheduledAndStopOrDisposeEndsRuns()
        {
            var service = new CountingService { TimerInterval = 100, Throws = 1, WorkMs = 400 };
            service.StartService();
            WaitForRuns(service, 2);        // the first run threw, the next one came all the same
            service.StopService();          // during the second run
            // With WorkMs 400, the stop came while run 2 was still sleeping. At a 100 ms interval,
            // 800 ms would allow several more ticks, so a count still of 2 shows that no run
            // followed.
            Thread.Sleep(800);
            Assert.Equal(2, service.Runs);

            // A stopped service can be started again, here with instant runs and a slower
            // interval.
            service.WorkMs = 0;
            service.TimerInterval = 300;
            service.StartService();
            WaitForRuns(service, 3);
            Thread.Sleep(100);              // idle between runs
            service.Dispose();
            // At a 300 ms interval, about two more runs would come in these 800 ms without the
            // dispose.
            Thread.Sleep(800);
            Assert.Equal(3, service.Runs);
        }

        [Fact]
        public void LapsReturnTimeSincePreviousLapAndStopTheTotal()
        {
            var watch = new StopWatch();
            watch.Start();
            Thread.Sleep(200);
            long first = watch.Lap();
            Thread.Sleep(300);
            long second = watch.Lap();
            long total = watch.Stop();
            Assert.InRange(first, 190, 400);
            Assert.InRange(second, 290, 500);
            // Stop returns the time since Start, so it is about the sum of the two laps, 200 + 300
            // ms, with little left over.
            Assert.InRange(total - first - second, 0, 50);
            watch.Reset();
            Assert.Equal(0, watch.Stop());
        }
    }
}

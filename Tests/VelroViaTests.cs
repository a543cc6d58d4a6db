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
            public int Runs;
            protected override void DoWork()
            {
                Interlocked.Increment(ref Runs);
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
            Assert.InRange(total - first - second, 0, 50);
            watch.Reset();
            Assert.Equal(0, watch.Stop());
        }
    }
}

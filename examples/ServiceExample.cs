/*
 * Counts the runs of a timer-driven service through start, pause, continue and stop, printing the
 * count and a stopwatch lap after each phase.
 */
using System;
using System.Threading;
using VelroVia.API;
using VelroVia.API.Diagnostics;

namespace Examples
{
    /// <summary>013: a timer-driven service started, paused, continued and stopped; StopWatch laps.</summary>
    class ServiceExample : EvmeriaService
    {
        int runs;

        protected override void DoWork()
        {
            Interlocked.Increment(ref runs);
            base.DoWork();
        }

        public static void Run(string[] args)
        {
            // The interval comes from the first argument, and int.Parse throws if that argument is
            // not a number.
            int interval = args.Length > 0 ? int.Parse(args[0]) : 200;
            StopWatch watch = new StopWatch();
            watch.Start();
            using (ServiceExample service = new ServiceExample { TimerInterval = interval })
            {
                service.StartService();
                // Each phase lasts three intervals, and the first lasts 1 s more. With the default
                // 200 ms, the laps are about 1600, 600, 600 and 600 ms.
                Thread.Sleep(1000 + 3 * interval);
                Console.WriteLine("started:   {0} runs, lap {1} ms", service.runs, watch.Lap());
                service.PauseService();
                Thread.Sleep(3 * interval);
                Console.WriteLine("paused:    {0} runs, lap {1} ms", service.runs, watch.Lap());
                service.ContinueService();
                Thread.Sleep(3 * interval);
                Console.WriteLine("continued: {0} runs, lap {1} ms", service.runs, watch.Lap());
                service.StopService();
                Thread.Sleep(3 * interval);
                Console.WriteLine("stopped:   {0} runs, lap {1} ms", service.runs, watch.Lap());
            }
            // The total also covers disposing the service at the end of the using block.
            Console.WriteLine("total {0} ms", watch.Stop());
        }
    }
}

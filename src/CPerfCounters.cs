/*
 * Registers five performance counters under one category and exposes writable handles to them as
 * static fields, which the splitter and the call handler increment. All of the work happens in the
 * static constructor, which runs on the first access to any field. It removes the category if it
 * exists, recreates it from the creation data, and then opens each counter. If any step throws,
 * the type fails to initialize, and every later access to its fields throws a
 * TypeInitializationException instead.
 */
using System.Diagnostics;

public class CPerfCounters
    {

        public static PerformanceCounter cacheHitsCounter;
        public static PerformanceCounter cacheMissCounter;
        public static PerformanceCounter cacheCreateCounter;
        public static PerformanceCounter totalCallsCounter;
        public static PerformanceCounter totalCallsPerSecCounter;

        static CPerfCounters()
        {
            // Deleting and recreating the category on the first use in each process keeps its
            // counters identical to the creation data below and starts them from zero.
            if (PerformanceCounterCategory.Exists("xp_regex"))
            {
                PerformanceCounterCategory.Delete("xp_regex");
            }

            CounterCreationDataCollection counters = new CounterCreationDataCollection();

            // Hit
            CounterCreationData hitsCounter = new CounterCreationData();
            hitsCounter.CounterName = "Split Cache Hits";
            hitsCounter.CounterHelp = "Total split cache hits";
            // NumberOfItems32 shows the raw value, so this counter and the next two read as
            // running totals of Increment calls.
            hitsCounter.CounterType = PerformanceCounterType.NumberOfItems32;
            counters.Add(hitsCounter);

            // Miss
            CounterCreationData missesCounter = new CounterCreationData();
            missesCounter.CounterName = "Split Cache Misses";
            missesCounter.CounterHelp = "Total split cache misses";
            missesCounter.CounterType = PerformanceCounterType.NumberOfItems32;
            counters.Add(missesCounter);

            // Create
            CounterCreationData createCounter = new CounterCreationData();
            createCounter.CounterName = "Split Cache Creations";
            createCounter.CounterHelp = "Total times a new split cache has been created";
            createCounter.CounterType = PerformanceCounterType.NumberOfItems32;
            counters.Add(createCounter);

            // Calls
            CounterCreationData callsCounter = new CounterCreationData();
            callsCounter.CounterName = "Total Calls";
            callsCounter.CounterHelp = "Total times xp_regex_... has been called";
            callsCounter.CounterType = PerformanceCounterType.NumberOfItems32;
            counters.Add(callsCounter);

            // Calls/Sec
            CounterCreationData callsPerSecCounter = new CounterCreationData();
            callsPerSecCounter.CounterName = "Total Calls/s";
            callsPerSecCounter.CounterHelp = "Total times xp_regex_... has been called per second";
            // The monitoring side divides the change in this count between two samples by the
            // elapsed time, so it is incremented once per call, alongside the total.
            callsPerSecCounter.CounterType = PerformanceCounterType.RateOfCountsPerSecond32;
            counters.Add(callsPerSecCounter);


            PerformanceCounterCategory.Create(
                "xp_regex",
                "Monitor the xp_regex Extended Stored Procedure",
                counters);

            // Each name must match its creation data exactly, and false opens the counter writable
            // so Increment works.
            cacheHitsCounter = new PerformanceCounter("xp_regex", "Split Cache Hits"   , false);
            cacheMissCounter = new PerformanceCounter("xp_regex", "Split Cache Misses" , false);
            cacheCreateCounter = new PerformanceCounter("xp_regex", "Split Cache Creations", false);
            totalCallsCounter = new PerformanceCounter("xp_regex", "Total Calls", false);
            totalCallsPerSecCounter = new PerformanceCounter("xp_regex", "Total Calls/s", false);
        }
    }

/*
 * Tests the static MemoryLeakTracer by adding the test class itself as a Trace listener. The
 * listener records each WriteLine message, and the tests then split the tab-separated lines into
 * fields. xUnit builds a new instance for each test, so the constructor adds a fresh listener and
 * Dispose removes it again. Tracer state and Trace.Listeners are global, so tests reset the
 * counters, checkpoints and leak lists before using them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using MIDENIA.Utilities;
using Xunit;

namespace MIDENIA.Tests
{
    /// <summary>
    /// Turning off parallel runs keeps other tests from writing to the shared Trace listeners while
    /// these tests collect lines.
    /// </summary>
    [CollectionDefinition("MemoryLeakTracer", DisableParallelization = true)]
    public class MemoryLeakTracerCollection
    {
    }

    [Collection("MemoryLeakTracer")]
    public class MemoryLeakTracerTests : TraceListener
    {
        private readonly List<string> lines = new List<string>();

        public MemoryLeakTracerTests()
        {
            // The static constructor writes the column header; it runs first so no test sees it.
            RuntimeHelpers.RunClassConstructor(typeof(MemoryLeakTracer).TypeHandle);
            Trace.Listeners.Add(this);
        }

        protected override void Dispose(bool disposing)
        {
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }

        /// <summary>
        /// Output from Write is dropped, so the assertions count only whole lines written through
        /// WriteLine.
        /// </summary>
        public override void Write(string message)
        {
        }

        public override void WriteLine(string message)
        {
            lines.Add(message);
        }

        [Fact]
        public void NestedTraceLinesCarryLevelSourceSequenceAndOnEndMemoryAndTime()
        {
            MemoryLeakTracer.TraceStart("outer", typeof(MemoryLeakTracerTests));
            MemoryLeakTracer.TraceStart("inner");
            MemoryLeakTracer.TraceEnd("inner");
            MemoryLeakTracer.TraceEnd("outer", typeof(MemoryLeakTracerTests));

            // Each line should have seven fields: the "###" marker, a nesting mark, the source
            // type name, the label, a sequence number and two more columns. Those two columns are
            // blank on the first start line and numeric on the two end lines.
            var fields = lines.Select(l => l.Split('\t')).ToArray();
            Assert.Equal(4, fields.Length);
            Assert.All(fields, f => Assert.Equal(7, f.Length));
            Assert.All(fields, f => Assert.Equal("###", f[0]));
            // The outer pair has no mark; the inner pair, nested one level, is marked "*".
            Assert.Equal(new[] { "", "*", "*", "" }, fields.Select(f => f[1]));
            Assert.Equal(new[] { "MemoryLeakTracerTests", "", "", "MemoryLeakTracerTests" }, fields.Select(f => f[2]));
            Assert.Equal(new[] { "outer", "inner", "inner", "outer" }, fields.Select(f => f[3]));
            // The sequence continues from earlier tests, so only the +1 step per line is checked.
            var sequence = long.Parse(fields[0][4]);
            Assert.Equal(new[] { sequence, sequence + 1, sequence + 2, sequence + 3 }, fields.Select(f => long.Parse(f[4])));
            Assert.Equal(new[] { "", "" }, fields[0].Skip(5));
            Assert.All(fields.Skip(2), f => Assert.All(f.Skip(5), c => long.Parse(c)));

            // Ending a label that was never started throws.
            Assert.Throws<InvalidOperationException>(() => MemoryLeakTracer.TraceEnd("unmatched"));
        }

        [Fact]
        public void CountersAddReadAndReset()
        {
            // Counters are static, so they are cleared first to keep earlier tests from changing
            // the sums.
            MemoryLeakTracer.ResetAllCounters();
            MemoryLeakTracer.IncreaseCounter("a");
            MemoryLeakTracer.IncreaseCounter("a", 2.5);
            MemoryLeakTracer.IncreaseCounter("b");

            // The default increment is 1, so counter "a" holds 1 + 2.5 = 3.5.
            Assert.Equal(3.5, MemoryLeakTracer.GetCounter("a"));
            Assert.Equal(0, MemoryLeakTracer.GetCounter("unknown"));
            MemoryLeakTracer.ResetCounter("a");
            Assert.Equal(0, MemoryLeakTracer.GetCounter("a"));
            Assert.Equal(1, MemoryLeakTracer.GetCounter("b"));
            MemoryLeakTracer.ResetAllCounters();
            Assert.Equal(0, MemoryLeakTracer.GetCounter("b"));
        }

        [Fact]
        public void CheckpointAfterResetStartsThenWritesIntervals()
        {
            // After the reset, the first checkpoint writes "Start" and the next one writes the
            // elapsed interval. Passing false writes nothing, which leaves two lines.
            MemoryLeakTracer.ResetCheckpoints();
            MemoryLeakTracer.TimerCheckpoint("first");
            MemoryLeakTracer.TimerCheckpoint("second");
            MemoryLeakTracer.TimerCheckpoint("silent", false);

            Assert.Equal(2, lines.Count);
            Assert.Equal("PPP\tStart\tfirst", lines[0]);
            Assert.Matches(@"^PPP\t\d+\tsecond$", lines[1]);
        }

        [Fact]
        public void StackTraceGcAndBenchmarksWriteTheirLines()
        {
            MemoryLeakTracer.LogStackTrace("where");
            MemoryLeakTracer.LogGC("collected");
            var gcMilliseconds = MemoryLeakTracer.BenchmarkGC();
            var ran = false;
            var elapsed = MemoryLeakTracer.BenchmarkFunction(() => { ran = true; Thread.Sleep(20); }, "sleep");

            Assert.StartsWith("CCC\twhere\t", lines[0]);
            Assert.Contains(nameof(StackTraceGcAndBenchmarksWriteTheirLines), lines[0]);
            Assert.StartsWith("###\tGC\tcollected\t", lines[1]);
            // The GGG line carries the same millisecond value that BenchmarkGC returns.
            Assert.Equal($"GGG\t{gcMilliseconds}", lines[2]);
            Assert.True(ran);
            // The threshold of 15 ms, below the 20 ms sleep, leaves room for timer resolution.
            Assert.True(elapsed >= TimeSpan.FromMilliseconds(15));

            // Allocating past the no-GC size ends the region with a collection before the benchmark does.
            Assert.True(MemoryLeakTracer.BenchmarkFunction(() => { for (var i = 0; i < 40; i++) GC.KeepAlive(new byte[1000000]); }, "large") >= TimeSpan.Zero);
        }

        [Fact]
        public void TracedObjectsAreCountedPerTypeUntilDestroyed()
        {
            MemoryLeakTracer.ClearLeaks();
            object first = new Version(1, 0), second = new Version(2, 0);
            MemoryLeakTracer.TraceConstruction(first);
            MemoryLeakTracer.TraceConstruction(second);
            // Leaks are grouped by type name with a count, so two Version objects give
            // "Version=2". The total count is 2.
            Assert.Equal(new[] { "Version=2" }, MemoryLeakTracer.GetLeakedObjects());
            Assert.Equal(2, MemoryLeakTracer.GetLeakedObjectCount());

            MemoryLeakTracer.TraceDestruction(first);
            MemoryLeakTracer.TraceDestruction(second);
            // Destroying an object that was never traced changes nothing and does not throw.
            MemoryLeakTracer.TraceDestruction(new Uri("http://localhost/"));
            Assert.Empty(MemoryLeakTracer.GetLeakedObjects());

            MemoryLeakTracer.TraceConstruction(new List<int>());
            MemoryLeakTracer.TraceConstruction(new Dictionary<string, int>());
            MemoryLeakTracer.TraceConstruction(Tuple.Create(1, 2, 3));
            // Generic types appear as their short names with the type arguments in angle brackets.
            // The list is sorted before comparing because its order is not fixed.
            Assert.Equal(new[] { "Dictionary<String,Int32>", "List<Int32>", "Tuple<Int32,Int32,Int32>" }, MemoryLeakTracer.GetLeakedObjectTypes().OrderBy(t => t));
            lines.Clear();
            MemoryLeakTracer.ReportLeaks();
            // ReportLeaks writes a total line and one line per type. Ordinal sorting puts "!!!\t3"
            // before the type lines.
            Assert.Equal(new[] { "!!!\t3", "!!!\tDictionary<String,Int32>=1", "!!!\tList<Int32>=1", "!!!\tTuple<Int32,Int32,Int32>=1" }, lines.OrderBy(l => l, StringComparer.Ordinal));

            MemoryLeakTracer.ClearLeaks();
            Assert.Empty(MemoryLeakTracer.GetLeakedObjectTypes());
        }

        [Fact]
        public void BenchmarkFunctionWritesItsMessageOnlyWhileThePerformanceLogIsEnabled()
        {
            // Logging is turned off again before the second call, so only "logged" appears.
            MemoryLeakTracer.EnablePerformanceLog();
            MemoryLeakTracer.BenchmarkFunction(() => { }, "logged");
            MemoryLeakTracer.EnablePerformanceLog(false);
            MemoryLeakTracer.BenchmarkFunction(() => { }, "quiet");

            Assert.Matches(@"^PPP\t\d+\tlogged$", Assert.Single(lines));
        }

        [Fact]
        public void CurrentMemIsSampledAfterACancellationTokenIsRegistered()
        {
            using (var token = new CancellationTokenSource())
            {
                MemoryLeakTracer.RegisterCancellationToken(token);
                var waited = Stopwatch.StartNew();
                // The loop polls every 50 ms and stops at the first sample or after 5 seconds. If
                // the value is still null, the comparison null > 0 is false and the assertion
                // fails.
                while (MemoryLeakTracer.CurrentMem == null && waited.Elapsed < TimeSpan.FromSeconds(5))
                {
                    Thread.Sleep(50);
                }

                Assert.True(MemoryLeakTracer.CurrentMem > 0);
                token.Cancel();
            }
        }
    }
}

/*
 * Writes tab-separated diagnostic lines to System.Diagnostics.Trace, each kind marked by its own
 * prefix, and keeps shared static state for timing, memory and object counting. TraceStart and
 * TraceEnd must be called in matching pairs: TraceStart pushes a memory and time baseline, and
 * TraceEnd pops it to report the difference. TraceConstruction and TraceDestruction keep a
 * per-type count of live objects, which the leak methods then report. Named counters and the
 * background memory samples share LockObject. TraceStart, TraceEnd and the checkpoint watch are
 * not locked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Text;
using System.Threading;

namespace MIDENIA.Utilities
{
	public static class MemoryLeakTracer
	{
		private const string TracePrefix = "###";
		private const string LevelPrefix = "*";

		private const string Separator = "\t";

		/// <summary>
		/// Named running totals, guarded by LockObject; GetCounter reads a name that was never set
		/// as 0.
		/// </summary>
		private static readonly Dictionary<string, double> Counters;

		/// <summary>
		/// Each entry pairs the bytes in use with Sw milliseconds. The stack depth sets how many
		/// '*' marks WriteMessage prints.
		/// </summary>
		private static readonly Stack<Tuple<long, long>> NestedLevels = new Stack<Tuple<long, long>>();

		private static readonly Stopwatch Sw;

		private static readonly Stopwatch CheckpointSw;

		private static readonly Object LockObject;

		/// <summary>
		/// Counts, per type, objects reported as constructed minus those reported as destroyed. An
		/// entry is dropped when its count reaches zero, so the keys are the types that still have
		/// outstanding objects.
		/// </summary>
		private static readonly ConcurrentDictionary<Type, int> AllocHashes;

		/// <summary>
		/// Every sample is kept, so CurrentMem averages all samples since the first registration.
		/// </summary>
		private static readonly List<double> MemList;

		static MemoryLeakTracer()
		{
			// Written once, on first use of the class, to name the columns WriteMessage fills.
			// WriteMessage adds one more column, elapsed time, after Mem.
			Trace.WriteLine(string.Format("{0}{1}Level{2}Source{3}Message{4}Sequence{5}Mem", TracePrefix, Separator, Separator, Separator, Separator, Separator));

			Sw = Stopwatch.StartNew();

			CheckpointSw = Stopwatch.StartNew();

			LockObject = new Object();

			Counters = new Dictionary<string, double>();

			AllocHashes = new ConcurrentDictionary<Type, int>();

			MemList = new List<double>();
		}

		public static double? CurrentMem
		{
			get
			{
				lock (LockObject)
				{
					// Null until the sampling thread has taken a sample. Samples of 100 and 300
					// bytes give 200.
					if (MemList.Count == 0)
						return null;

					return MemList.Average();
				}
			}
		}

		/// <summary>
		/// Each call starts another thread. It takes a sample before its first wait, and WaitOne
		/// returns true once the token is cancelled, which ends the loop.
		/// </summary>
		public static void RegisterCancellationToken(CancellationTokenSource token)
		{
			threadCancellationToken = token;

			// Samples the memory about once a second until the token is cancelled.
			new Thread(() =>
			{
				do
				{
					lock (LockObject)
					{
						MemList.Add(GC.GetTotalMemory(false));
					}
				}
				while (!token.Token.WaitHandle.WaitOne(1000));
			}) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Writes a start trace line and records the current memory and time
		/// for the matching TraceEnd call.
		/// </summary>
		public static void TraceStart(string message, Type callerType = null)
		{
			// The baseline is taken after a full collection, so the difference in TraceEnd counts
			// memory that is still reachable rather than garbage.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			var mem = GC.GetTotalMemory(true);

			sequence++;
			WriteMessage(message, callerType);

			// The level is pushed after writing, so the start line shows the outer depth. Its
			// TraceEnd line, written after the pop, shows the same number of '*' marks.
			NestedLevels.Push(new Tuple<long, long>(mem, Sw.ElapsedMilliseconds));
		}

		public static void TraceEnd(string message, Type callerType = null)
		{
			// Time is read before collecting, so the time spent collecting is not counted in the
			// elapsed value.
			var t = Sw.ElapsedMilliseconds;

			GC.Collect();
			GC.WaitForPendingFinalizers();
			var m = GC.GetTotalMemory(true);

			// Stack.Pop throws InvalidOperationException when TraceEnd has no matching TraceStart.
			var pair = NestedLevels.Pop();

			// Starting at 10,000,000 bytes and 500 ms and ending at 10,400,000 bytes and 750 ms
			// gives 400000 and 250. The memory value is negative when memory was freed.
			var all = m - pair.Item1;
			var time = t - pair.Item2;

			sequence++;
			WriteMessage(message, callerType, all, time);
		}

		public static void TraceConstruction(object obj, object data = null)
		{
			AddTrace(obj.GetType());
		}

		public static void LogStackTrace(string msg = null)
		{
			// Skipping one frame leaves this method's own frame out of the logged stack.
			var stack = new StackTrace(1);
			Trace.WriteLine("CCC\t" + msg + "\t" + stack.ToString());
		}

		public static void TraceDestruction(object obj, object data = null)
		{
			RemoveTrace(obj.GetType(), obj.GetHashCode());
		}

		public static IEnumerable<string> GetLeakedObjectTypes()
		{
			// ToArray takes a snapshot, so later concurrent changes do not affect the returned
			// sequence.
			return AllocHashes.Keys.Select(k => GetTypeName(k)).ToArray();
		}

		public static string[] GetLeakedObjects()
		{
			// Each entry reads like "List<String>=3".
			return AllocHashes.Select(it => String.Format("{0}={1}", GetTypeName(it.Key), it.Value)).ToArray();
		}

		public static void ReportLeaks()
		{
			var leaks = GetLeakedObjects();

			Trace.WriteLine(string.Format("!!!\t{0}", leaks.Length));

			foreach (string l in leaks)
				Trace.WriteLine("!!!\t" + l);
		}

		public static int GetLeakedObjectCount()
		{
			Trace.WriteLine("!!!\tLeak Count!");
			// The sum over all types gives the total number of outstanding objects.
			return AllocHashes.Values.Sum();
		}

		public static void ClearLeaks()
		{
			AllocHashes.Clear();
		}

		public static void LogGC(string s = null)
		{
			var sw = Stopwatch.StartNew();
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
			var t = sw.ElapsedMilliseconds;
			// Reading without forcing a collection, since two collections have just run.
			var m = GC.GetTotalMemory(false);
			Trace.WriteLine($"{TracePrefix}{Separator}GC{Separator}{s}{Separator}{m}{Separator}{t}");
		}

		static private bool internalEnableLog;

		public static void EnablePerformanceLog(bool doEnable = true)
		{
			internalEnableLog = doEnable;
		}

		/// <summary>
		/// Simple begin to end timer function.
		/// This is a minimal overhead function. It will not log memory utilization.
		/// </summary>
		/// <returns>The elapsed time.</returns>
		/// <param name="func">Func.</param>
		/// <param name="message">Message.</param>
		public static TimeSpan BenchmarkFunction(Action func, string message, bool disableGC = true)
		{
			var elapsed = TimeSpan.Zero;

			if (disableGC)
			{
				// The runtime is asked to allow 15,000,000 bytes of allocation without collecting.
				// The result is not checked here, and the finally block decides from the latency
				// mode instead.
				GC.TryStartNoGCRegion(15000000);
			}

			try
			{
				var start = DateTime.Now;

				func();

				elapsed = DateTime.Now - start;
			}
			finally
			{
				// No region is left to end when it failed to start, or when the action allocated past
				// the size and a collection ended it early.
				if (disableGC && GCSettings.LatencyMode == GCLatencyMode.NoGCRegion)
				{
					GC.EndNoGCRegion();
				}
			}

			// Printed only after EnablePerformanceLog; the cast cuts the milliseconds to a whole
			// number.
			if (internalEnableLog)
			{
				Trace.WriteLine($"PPP\t{(long)elapsed.TotalMilliseconds}\t{message}");
			}

			return elapsed;
		}

		public static void IncreaseCounter(string counterName, double inc = 1)
		{
			lock (LockObject)
			{
				// A missing counter starts at inc. Calling IncreaseCounter("x", 2.5) twice gives
				// 5.
				if (Counters.ContainsKey(counterName))
				{
					Counters[counterName] += inc;
				}
				else
				{
					Counters[counterName] = inc;
				}
			}
		}

		public static double GetCounter(string counterName)
		{
			var retVal = 0.0;

			lock (LockObject)
			{
				if (Counters.ContainsKey(counterName))
				{
					retVal = Counters[counterName];
				}
			}

			return retVal;
		}

		public static void ResetCounter(string counterName)
		{
			lock (LockObject)
			{
				// Creates the entry at 0 if it is absent.
				Counters[counterName] = 0;
			}
		}

		public static void ResetAllCounters()
		{
			lock (LockObject)
			{
				Counters.Clear();
			}
		}

		private static CancellationTokenSource threadCancellationToken;

		public static double BenchmarkGC()
		{
			var start = DateTime.Now;

			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();

			var elapsed = (DateTime.Now - start).TotalMilliseconds;

			Trace.WriteLine($"GGG\t{elapsed}");

			return elapsed;
		}

		/// <summary>
		/// Traces the marker with a string message.
		/// </summary>
		public static void TimerCheckpoint(string message, bool log = true)
		{
			if (!log)
				return;
			
			// CheckpointSw starts running in the static constructor, so only a call after
			// ResetCheckpoints prints "Start". Every other call prints the milliseconds since the
			// previous checkpoint and restarts the watch. For example, calls 120 ms apart print
			// 120.
			if (!CheckpointSw.IsRunning)
			{
				CheckpointSw.Start();
				Trace.WriteLine("PPP\tStart\t" + message);
				return;
			}

			Trace.WriteLine($"PPP\t{CheckpointSw.ElapsedMilliseconds}\t{message}");
			CheckpointSw.Restart();
		}

		public static void ResetCheckpoints()
		{
			// Checkpoints have their own watch, so resetting it leaves TraceStart and TraceEnd's
			// elapsed-time baseline alone.
			CheckpointSw.Reset();
		}

		//========== ALLOCATION/DEALLOCATION TRACING ==========//
		private static void AddTrace(Type objType)
		{
			// The first report for a type stores 1, and each later report adds one.
			AllocHashes.AddOrUpdate(objType, (tk) => { return 1; }, (tk, oldValue) => { return oldValue + 1; });
		}

		private static void RemoveTrace(Type objType, int objHash)
		{
			// Destroying an object whose type was never counted stores 0, and that entry is
			// removed at once. A count removed at zero starts again at 1 on the next construction.
			var alloc = AllocHashes.AddOrUpdate(objType, (tk) => { return 0; }, (tk, oldValue) => { return oldValue - 1; });

			if (alloc <= 0)
			{
				AllocHashes.TryRemove(objType, out _);
			}
		}

		private static long sequence;

		private static void WriteMessage(string message, Type callerType = null, long? memoryAllocated = null, long? timeElapsed = null)
		{
			var sb = new StringBuilder(1024);
			sb.Append(TracePrefix);
			sb.Append(Separator);

			// One '*' for each TraceStart still open.
			for(var i = 0; i < NestedLevels.Count; i++)
			{
				sb.Append(LevelPrefix);
			}

			sb.Append(Separator);

			if (callerType != null)
			{
				sb.Append(callerType.Name);
			}

			var outputMsg = $"{sb.ToString()}{Separator}{message}{Separator}{sequence}{Separator}";

			// When there is no value, the separator is still written so the time column stays in
			// place.
			if (memoryAllocated != null)
			{
				outputMsg += string.Format("{0}", memoryAllocated.Value);
			}

			outputMsg += Separator;

			if (timeElapsed != null)
			{
				outputMsg += string.Format("{0}", timeElapsed.Value);
			}
			
			Trace.WriteLine(outputMsg);
		}

		static string GetTypeName(Type t)
		{
			var retVal = t.Name;

			// Type.Name keeps the backtick and arity suffix, so generic names are rebuilt with
			// their argument names, applying this method to each argument in turn.
			switch(t.GenericTypeArguments.Length)
			{
				case 1:
					// Generic names carry a backtick and arity suffix, for example "Dictionary`2",
					// which is cut before adding readable arguments; a type nested in a generic class
					// shares its arguments but has no suffix.
					retVal = retVal.Split('`')[0] + "<" + GetTypeName(t.GenericTypeArguments[0]) + ">";
					break;
				case 2:
					retVal = retVal.Split('`')[0] + "<" + GetTypeName(t.GenericTypeArguments[0]) + "," + GetTypeName(t.GenericTypeArguments[1]) + ">";
					break;
				case 0:
					break;
				default:
					// Three or more arguments are joined with commas. A Tuple of int, string and
					// bool gives "Tuple<Int32,String,Boolean>".
					StringBuilder sb = new StringBuilder(64);
					sb.Append(retVal.Split('`')[0]);
					sb.Append("<");

					for(var i = 0; i < t.GenericTypeArguments.Length - 1; i++)
					{
						sb.Append(GetTypeName(t.GenericTypeArguments[i]));
						sb.Append(",");
					}

					sb.Append(GetTypeName(t.GenericTypeArguments[t.GenericTypeArguments.Length - 1]));
					sb.Append(">");

					retVal = sb.ToString();
					break;
			}

			return retVal;
		}
	}
}

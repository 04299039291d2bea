// Stand-in of the host input library for this project: the helpers of Rewired.Utils and its
// sub-namespaces that the plug-in uses, and the host clock (Stopwatch.Global).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Rewired.Data.Mapping;
using Rewired.Platforms;

namespace Rewired.Utils {

	public static class MathTools {

		public static bool Approximately(float a, float b) {
			return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1E-06f);
		}

		public static int Clamp(int value, int min, int max) {
			if(value < min) return min;
			if(value > max) return max;
			return value;
		}

		public static float Clamp(float value, float min, float max) {
			if(value < min) return min;
			if(value > max) return max;
			return value;
		}

		public static float Clamp01(float value) {
			return Clamp(value, 0f, 1f);
		}

		public static int Min(int a, int b) {
			return a < b ? a : b;
		}

		public static float Abs(float value) {
			return Math.Abs(value);
		}

		public static float Sign(float value) {
			return Math.Sign(value);
		}
	}

	public static class CollectionTools {

		/// <summary>
		/// The value under the key, or default(T) when the key is missing or holds another type.
		/// </summary>
		public static T GetDictionaryValueSafe<T>(IDictionary<string, object> dictionary, string key) {
			object value;
			if(dictionary.TryGetValue(key, out value) && value is T) return (T)value;
			return default(T);
		}

		public static TValue GetDictionaryValueSafe<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key) {
			TValue value;
			if(dictionary.TryGetValue(key, out value)) return value;
			return default(TValue);
		}
	}

	public static class StringTools {

		/// <summary>
		/// Drops control characters and trims; null becomes empty.
		/// </summary>
		public static string SanitizeDeviceString(string value) {
			if(value == null) return string.Empty;

			var sb = new StringBuilder(value.Length);
			foreach(char c in value) {
				if(!char.IsControl(c)) sb.Append(c);
			}
			return sb.ToString().Trim();
		}
	}

	public static class MiscTools {

		/// <summary>
		/// vvvvvvvv-pppp-0000-0000-000000000000 from the vendor and product ids.
		/// </summary>
		public static Guid CreateHIDProductGuid(int vendorId, int productId) {
			return new Guid(vendorId, (short)productId, 0, 0, 0, 0, 0, 0, 0, 0, 0);
		}

		/// <summary>
		/// The first 16 bytes of the SHA-1 of the string's UTF-8 bytes.
		/// </summary>
		public static Guid CreateGuidHashSHA1(string value) {
			byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(value));
			byte[] bytes = new byte[16];
			Array.Copy(hash, bytes, 16);
			return new Guid(bytes);
		}
	}

	public static class ArrayTools {

		public static void Fill<T>(T[] array, T value) {
			for(int i = 0; i < array.Length; i++) array[i] = value;
		}
	}

	public static class UnityTools {

		/// <summary>
		/// The platform the host runs on; the host's part may set another one.
		/// </summary>
		public static Platform platform { get; set; } = Platform.OSX;
	}

	public static class InputTools {

		/// <summary>
		/// Hats of unknown controllers are forced to four-way: a cardinal direction (even
		/// direction index, clockwise from up) is a button of a four-way hat, a diagonal is none.
		/// </summary>
		public static bool HandleForced4WayHatsOnUnknownControllers(int direction, ref HatType hatType) {
			if(direction % 2 != 0) return false;

			hatType = HatType.FourWay;
			return true;
		}
	}
}

namespace Rewired.Utils.Attributes {

	/// <summary>
	/// Marks a static method that native code calls back through a delegate of the given type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class MonoPInvokeCallbackAttribute : Attribute {
		public readonly Type delegateType;

		public MonoPInvokeCallbackAttribute(Type delegateType) {
			this.delegateType = delegateType;
		}
	}
}

namespace Rewired.Utils.Classes.Utility {

	/// <summary>
	/// Hands out ids for objects that native callbacks find again by id. Thread-safe.
	/// </summary>
	public class ObjectInstanceTracker {

		private static readonly ObjectInstanceTracker defaultTracker = new ObjectInstanceTracker();

		private readonly Dictionary<uint, object> instances = new Dictionary<uint, object>();
		private uint lastId;

		public static ObjectInstanceTracker Default {
			get { return defaultTracker; }
		}

		public uint Register(object instance) {
			lock(this.instances) {
				uint id = ++this.lastId;
				this.instances.Add(id, instance);
				return id;
			}
		}

		public void Unregister(uint id) {
			lock(this.instances) {
				this.instances.Remove(id);
			}
		}

		public bool TryGetInstance<T>(uint id, out T instance) {
			lock(this.instances) {
				object value;
				if(this.instances.TryGetValue(id, out value) && value is T) {
					instance = (T)value;
					return true;
				}
			}

			instance = default(T);
			return false;
		}
	}

	/// <summary>
	/// Worker threads that call the handler for each queued item, in order with one worker. The
	/// workers start at construction with autoStart, otherwise at the first Enqueue. An idle
	/// worker looks at the queue rate times a second besides being woken by Enqueue, and sleeps
	/// sleepTime milliseconds after each item.
	/// </summary>
	public class ThreadedMessageQueue<T> {

		private readonly Queue<T> queue = new Queue<T>();
		private readonly object sync = new object();
		private readonly int workerCount;
		private readonly int waitTime;
		private readonly int sleepTime;
		private readonly Action<T> handler;
		private Thread[] workers;
		private bool stopped;

		public ThreadedMessageQueue(int workerCount, int rate, int sleepTime, bool autoStart, Action<T> handler) {
			this.workerCount = workerCount;
			this.waitTime = rate > 0 ? 1000 / rate : Timeout.Infinite;
			this.sleepTime = sleepTime;
			this.handler = handler;

			if(autoStart) {
				lock(this.sync) this.StartWorkers();
			}
		}

		public void Enqueue(T item) {
			lock(this.sync) {
				if(this.stopped) return;

				this.queue.Enqueue(item);
				if(this.workers == null) this.StartWorkers();
				Monitor.Pulse(this.sync);
			}
		}

		/// <summary>
		/// Stops the workers and waits for the item in hand to finish; queued items are dropped.
		/// </summary>
		public void Dispose() {
			Thread[] running;

			lock(this.sync) {
				this.stopped = true;
				this.queue.Clear();
				running = this.workers;
				Monitor.PulseAll(this.sync);
			}

			if(running == null) return;

			foreach(Thread worker in running) {
				if(worker != Thread.CurrentThread) worker.Join();
			}
		}

		private void StartWorkers() {
			this.workers = new Thread[this.workerCount];

			for(int i = 0; i < this.workers.Length; i++) {
				this.workers[i] = new Thread(this.Run);
				this.workers[i].IsBackground = true;
				this.workers[i].Name = "ThreadedMessageQueue worker " + i;
				this.workers[i].Start();
			}
		}

		private void Run() {
			while(true) {
				T item;

				lock(this.sync) {
					while(this.queue.Count == 0 && !this.stopped) Monitor.Wait(this.sync, this.waitTime);
					if(this.stopped) return;
					item = this.queue.Dequeue();
				}

				try {
					this.handler(item);
				} catch(Exception e) {
					Logger.LogError("ThreadedMessageQueue handler failed: " + e);
				}

				if(this.sleepTime > 0) Thread.Sleep(this.sleepTime);
			}
		}
	}

	/// <summary>
	/// The host clock: real time since start plus the seconds the host's part added. Safe to read
	/// from any thread.
	/// </summary>
	public class Stopwatch {

		private static readonly Stopwatch global = new Stopwatch();

		private readonly long startTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
		private readonly object sync = new object();
		private double addedSeconds;

		public static Stopwatch Global {
			get { return global; }
		}

		public double elapsedSeconds {
			get {
				double real = (System.Diagnostics.Stopwatch.GetTimestamp() - this.startTimestamp) / (double)System.Diagnostics.Stopwatch.Frequency;
				lock(this.sync) return real + this.addedSeconds;
			}
		}

		internal void AddSeconds(double seconds) {
			lock(this.sync) this.addedSeconds += seconds;
		}

		internal void ClearAddedSeconds() {
			lock(this.sync) this.addedSeconds = 0.0;
		}
	}

	/// <summary>
	/// Keeps up to size returned objects for reuse; Get makes a new one when none is kept.
	/// onReturn, if given, runs on each object given back. Thread-safe.
	/// </summary>
	public class ObjectPool<T> {

		private readonly Stack<T> items;
		private readonly int size;
		private readonly Func<T> factory;
		private readonly Action<T> onReturn;

		public ObjectPool(int size, Func<T> factory, Action<T> onReturn) {
			this.items = new Stack<T>(size);
			this.size = size;
			this.factory = factory;
			this.onReturn = onReturn;
		}

		public T Get() {
			lock(this.items) {
				if(this.items.Count > 0) return this.items.Pop();
			}
			return this.factory();
		}

		public void Return(T item) {
			if(this.onReturn != null) this.onReturn(item);

			lock(this.items) {
				if(this.items.Count < this.size) this.items.Push(item);
			}
		}
	}
}

namespace Rewired.Utils.Classes.Data {

	/// <summary>
	/// A block of zeroed unmanaged memory, freed by Dispose.
	/// </summary>
	public class NativeBuffer : IDisposable {

		private IntPtr pointer;
		private int length;

		public NativeBuffer(int size) {
			this.pointer = Marshal.AllocHGlobal(size);
			this.length = size;

			for(int i = 0; i < size; i++) Marshal.WriteByte(this.pointer, i, 0);
		}

		public IntPtr Pointer {
			get { return this.pointer; }
		}

		public int Length {
			get { return this.length; }
		}

		public byte this[int index] {
			get {
				this.CheckIndex(index);
				return Marshal.ReadByte(this.pointer, index);
			}
			set { this.Write(value, index); }
		}

		public void Write(byte value, int index) {
			this.CheckIndex(index);
			Marshal.WriteByte(this.pointer, index, value);
		}

		public static implicit operator IntPtr(NativeBuffer buffer) {
			return buffer.pointer;
		}

		public void Dispose() {
			if(this.pointer == IntPtr.Zero) return;

			Marshal.FreeHGlobal(this.pointer);
			this.pointer = IntPtr.Zero;
			this.length = 0;
		}

		private void CheckIndex(int index) {
			if(index < 0 || index >= this.length) throw new ArgumentOutOfRangeException("index");
		}
	}
}

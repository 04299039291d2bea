/*
 * Turns raw HID joystick devices reported by a device monitor into controllers for the Rewired
 * input system, and keeps their ids stable across reconnects. Element changes arrive through the
 * monitor's callbacks and are queued as pooled events under a lock. During Update they are applied
 * to the matching JoystickDevice, which maps its hardware axes, buttons and hats through its
 * hardware map into the values that UpdateControllerData hands out. Attach and detach callbacks
 * clear the queue and flag a refresh. The next Update then rebuilds the device list, carries ids
 * and state over from previous devices or stored JoystickRegistry records, and raises connect and
 * disconnect events. Initialize must run before Update, and OnDestroy disposes the monitor and
 * unhooks the focus handler.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.OSX;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using AxisDirection = Rewired.Data.Mapping.AxisDirection;
using HatDirection = Rewired.Data.Mapping.HatDirection;
using HatType = Rewired.Data.Mapping.HatType;

/// <summary>
/// Holds its own list of JoystickDevice wrappers indexed 0 to joystickCount-1. Every loop over
/// devices uses joystickCount rather than the list's Count, so the two must change together, as
/// they do in RebuildJoysticks.
/// </summary>
internal class JoystickSetup : PlatformInputManager {

	#region Fields

	public const bool TraceEnabled = false;
	public const bool RetryOnFailure = true;

	private ConfigVars configVars;
	private HidDeviceMonitor deviceMonitor;
	private int joystickCount;
	private List<JoystickDevice> joysticks;
	private JoystickRegistry registry;
	/// <summary>
	/// Set by the attach and detach paths and read at the start of Update. Only RefreshJoysticks
	/// clears it, once the device list has been compared.
	/// </summary>
	private bool devicesChanged;
	/// <summary>
	/// Created once in the constructor, so GetInputDataUpdateDelegate returns the same delegate
	/// instance on every call.
	/// </summary>
	private Action<int, ControllerDataUpdater> updateDataDelegate;
	/// <summary>
	/// Filled on the monitor's callback path and drained in Update. Every access goes through
	/// queueLock.
	/// </summary>
	private Queue<PendingJoystickEvent> eventQueue;
	/// <summary>
	/// While false, OnElementChanged drops incoming element events. It is cleared when a device is
	/// attached or detached, and set again once the device list has been refreshed or rebuilt.
	/// </summary>
	private bool isReady;
	private PlatformInputManager primaryManager;
	private SystemSleepHelper sleepHelper;
	/// <summary>
	/// Guards eventQueue between the thread that delivers element changes and the thread that runs
	/// Update.
	/// </summary>
	private readonly object queueLock = new object();
	/// <summary>
	/// Supplied by the caller and passed to every JoystickDevice, which uses it to look up its
	/// hardware map from its hardware info.
	/// </summary>
	private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareMap;
	/// <summary>
	/// Called only when a joystick gets neither a previous id nor a recorded one, to obtain a fresh
	/// rewiredId.
	/// </summary>
	private Func<int> getNewJoystickId;

	#endregion

	#region Constructors

	public JoystickSetup(ConfigVars configVars,
		Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId) {

		this.configVars = configVars;
		// This manager reports itself as the primary input manager.
		this.primaryManager = this;
		this.getHardwareMap = getHardwareJoystickMap_InputManager;
		this.getNewJoystickId = getNewJoystickId;

		this.updateDataDelegate = new Action<int, ControllerDataUpdater>(this.UpdateControllerData);
		this.joysticks = new List<JoystickDevice>();
		// The helper's HadInput is handed to each new JoystickDevice as its wake callback. The
		// helper itself is updated once at the end of each Update.
		this.sleepHelper = new SystemSleepHelper();
	}

	#endregion

	#region Properties

	[CustomObfuscation(rename=false)]
	public override int deviceCount {
		get { return this.joystickCount; }
	}

	[CustomObfuscation(rename=false)]
	public override PlatformInputManager primaryInputManager {
		get { return this.primaryManager; }
	}

	[CustomObfuscation(rename=false)]
	public override IInputSource inputSource {
		// No separate input source object is exposed; inputSourceType reports Platform instead.
		get { return null; }
	}

	[CustomObfuscation(rename=false)]
	public override InputSource inputSourceType {
		get { return InputSource.Platform; }
	}

	#endregion

	#region Methods

	#region Core

	[CustomObfuscation(rename=false)]
	public override void Initialize() {

		// The registry and the queue are created before the monitor, so both already exist if the
		// monitor invokes one of the callbacks passed to it.
		this.registry = new JoystickRegistry();
		this.eventQueue = new Queue<PendingJoystickEvent>(24);

		// The monitor reports element changes to OnElementChanged, and attach or detach to
		// OnDeviceAttached and OnDeviceDetached. The second argument comes from the enhanced
		// device support setting.
		this.deviceMonitor = new HidDeviceMonitor(true, this.configVars.osxStandalone_useEnhancedDeviceSupport, this.OnElementChanged, this.OnDeviceAttached, this.OnDeviceDetached);

		// Subscribed here and unsubscribed in OnDestroy.
		ReInput.ApplicationFocusChangedEvent += this.OnApplicationFocusChanged;
	}
	
	[CustomObfuscation(rename=false)]
	public override void Update(UpdateLoopType currentUpdateLoop) {

		// The device list is brought up to date first, so the queued events and updates below run
		// against the current set of joysticks.
		if(this.devicesChanged) { // devices need to be added or removed
			this.RefreshJoysticks(); // add or remove devices
		}

		// Polled before the queue is drained, so any element changes it reports during this call
		// are applied in this same Update.
		this.deviceMonitor.PollIfSynchronous();

		int i;

		// Button states must know the current update loop before queued button events are written
		// into them below.
		for(i = 0; i < this.joystickCount; i++) {
			var joystick = this.joysticks[i];

			if(joystick == null) continue;

			joystick.SetUpdateLoop(currentUpdateLoop);
		}

		// Raw events are applied first, and UpdateJoysticks then derives mapped axis and button
		// values from that raw state. In the other order, mapped values would lag the raw events
		// by one Update.
		this.ProcessQueuedEvents();
		this.UpdateJoysticks();

		// Was-true-this-frame flags are cleared only after this frame's mapped values have been
		// derived from them.
		for(int j = 0; j < this.joystickCount; j++) {
			var joystick = this.joysticks[j];

			if(joystick == null) continue;

			joystick.ClearWasTrueThisFrame();
		}

		// Runs last, after every joystick has had its chance to call the wake callback this frame.
		this.sleepHelper.Update();
	}

	[CustomObfuscation(rename=false)]
	public override void OnDestroy() {

		// Both helpers are set to null after disposal, so a repeated OnDestroy skips them.
		if(this.deviceMonitor != null) {
			this.deviceMonitor.Dispose();
			this.deviceMonitor = null;
		}

		if(this.sleepHelper != null) {
			this.sleepHelper.Dispose();
			this.sleepHelper = null;
		}

		ReInput.ApplicationFocusChangedEvent -= this.OnApplicationFocusChanged;
	}

	#endregion

	#region Data Updates

	[CustomObfuscation(rename=false)]
	public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() {
		return this.updateDataDelegate;
	}

	[CustomObfuscation(rename=false)]
	public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {

		// Finds the joystick by inputManagerId with a linear search and lets it fill the data; the
		// first match returns. An id that belongs to no joystick only logs an error and leaves the
		// data untouched.
		int i;

		for(i = 0; i < this.joystickCount; i++) {
			if(this.joysticks[i].inputManagerId != inputManagerId) continue;

			this.joysticks[i].FillData(data);
			return;
		}

		// No controller found from id
		Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
	}

	#endregion

	#region Utilities

	[CustomObfuscation(rename=false)]
	public override void SystemDeviceConnected() {

		// Clearing isReady makes OnElementChanged drop events until the next Update has refreshed
		// the device list.
		this.devicesChanged = true;
		this.isReady = false;

		if(this._SystemDeviceConnectedEvent != null) this._SystemDeviceConnectedEvent();
	}

	[CustomObfuscation(rename=false)]
	public override void SystemDeviceDisconnected() {

		this.devicesChanged = true;
		this.isReady = false;

		if(this._SystemDeviceDisconnectedEvent != null) this._SystemDeviceDisconnectedEvent();
	}
	
	[CustomObfuscation(rename=false)]
	public override void SetUnityJoystickId(int joystickId, int unityJoystickId) {
		// do nothing
	}

	[CustomObfuscation(rename=false)]
	public override IUnifiedMouseSource GetUnifiedMouseSource() {
		// This manager supplies joysticks only: no mouse or keyboard source.
		return null;
	}

	[CustomObfuscation(rename=false)]
	public override IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
		return null;
	}

	#endregion

	#endregion

#region Private methods

#region Controllers

	private void RebuildJoysticks() {

		// Rebuilds unconditionally from a fresh device snapshot, unlike RefreshJoysticks, which
		// first checks whether anything differs.
		this.RebuildJoysticks(this.GetCurrentDevices());
	}

	private void RebuildJoysticks(List<HidDevice> devices) {

		// The old list is kept aside so that ids, state and presence can be compared against it
		// once the fresh list is built.
		var previousJoysticks = this.joysticks;
		int previousCount = this.joystickCount;

		this.joysticks = new List<JoystickDevice>();
		// Every device gets a new wrapper, including devices that were already present. Their
		// state is moved over later, through AssignIds.
		this.joystickCount = devices.Count;

		var disconnectedJoysticks = new List<JoystickDevice>();

		// Remove joysticks that are no longer available from the previous list
		for(int i = previousCount - 1; i >= 0; i--) {
			// Walks backwards so RemoveAt never shifts an entry that has not been visited yet. A
			// previous joystick that is no longer available, through disposal or loss of valid
			// elements, is reported as disconnected and left out of every matching step below.
			if(previousJoysticks[i] == null || previousJoysticks[i].IsAvailable) continue;

			disconnectedJoysticks.Add(previousJoysticks[i]);
			previousJoysticks.RemoveAt(i);
		}

		// Recounted because the loop above may have shortened the list.
		previousCount = (previousJoysticks != null ? previousJoysticks.Count : 0);

		for(int i = 0; i < this.joystickCount; i++) {
			// The device's position in the monitor's list becomes its hardwareIndex, which
			// AssignIds sorts by before handing out ids.
			var joystick = new JoystickDevice(devices[i], i, this.getHardwareMap, this.sleepHelper.HadInput);

			this.joysticks.Add(joystick);
		}

		// Gives every new wrapper its inputManagerId and rewiredId, and leaves the list sorted by
		// inputManagerId.
		this.AssignIds(previousCount, this.joystickCount, previousJoysticks, this.joysticks);

		for(int i = 0; i < this.joystickCount; i++) {
			// Raised for every current joystick, new or carried over, once the ids are final.
			if(this._UpdateControllerInfoEvent != null) this._UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs((IInputManagerJoystickPublic)this.joysticks[i]));
		}

		var connectedJoysticks = new List<JoystickDevice>();
		var removedJoysticks = new List<JoystickDevice>();

		removedJoysticks.AddRange(disconnectedJoysticks);

		// Get newly connected devices since last time we checked
		for(int i = 0; i < this.joystickCount; i++) {
			// A current joystick with no exact raw match among the previous ones counts as newly
			// connected. Example: previous A,B and current B,C give connected C here, and removed
			// A in the next loop.
			bool found = false;

			for(int j = 0; j < previousCount; j++) {
				// Controller was there last time
				if(!this.joysticks[i].rawJoystick.Matches(previousJoysticks[j].rawJoystick, true)) continue;

				found = true;
				break;
			}

			if(found) continue;

			connectedJoysticks.Add(this.joysticks[i]);
		}

		// Get devices that are no longer present
		for(int i = 0; i < previousCount; i++) {
			// The mirror check. A previous joystick with no exact raw match in the current list is
			// reported as removed, along with the ones already dropped as unavailable.
			bool found = false;

			for(int j = 0; j < this.joystickCount; j++) {
				if(!previousJoysticks[i].rawJoystick.Matches(this.joysticks[j].rawJoystick, true)) continue;

				found = true;
				break;
			}

			if(found) continue;

			removedJoysticks.Add(previousJoysticks[i]);
		}

		// Disconnections are sent before connections.
		for(int i = 0; i < removedJoysticks.Count; i++) {
			this.SendConnectionEvent(removedJoysticks[i], false);
		}

		for(int i = 0; i < connectedJoysticks.Count; i++) {
			this.SendConnectionEvent(connectedJoysticks[i], true);
		}

		// Marked ready here as well, so a direct rebuild also re-enables event queuing.
		this.isReady = true;
	}

	#endregion

	#region External Input

	private void ProcessQueuedEvents() {

		// The lock is held for the whole drain, so the callback thread waits to enqueue until
		// every pending event has been applied.
		lock(this.queueLock) {

			while(this.eventQueue.Count > 0) {
				var pendingEvent = this.eventQueue.Dequeue();

				int i;

				for(i = 0; i < this.joystickCount; i++) {
					// An event goes only to the joystick whose raw device is the event's element.
					// Events for devices no longer in the list are dropped.
					if(this.joysticks[i].rawJoystick != pendingEvent.joystick) continue;

					// The element index is used by extra axes, hats and buttons.
					this.joysticks[i].SetElementValue((ElementType)pendingEvent.ElementType, pendingEvent.StickIndex, pendingEvent.ElementIndex, pendingEvent.Value, pendingEvent.Timestamp);
					break;
				}

				// Every dequeued event goes back to the pool, whether or not a joystick took it.
				PendingJoystickEvent.Release(pendingEvent);
			}
		}

	}

	private void UpdateJoysticks() {

		int i;

		for(i = 0; i < this.joystickCount; i++) {
			// Null entries are skipped, as in every per-joystick loop in Update.
			if(this.joysticks[i] == null) continue;

			this.joysticks[i].Update();
		}

	}

#endregion

	// Helper Functions

	private List<HidDevice> GetCurrentDevices() {

		// The monitor's count is refreshed before its devices are read. The result is copied into
		// a new list owned by the caller.
		this.deviceMonitor.RefreshDeviceCount();

		var devices = this.deviceMonitor.GetDevices();

		return new List<HidDevice>(devices);
	}

	private void AssignIds(int previousCount, int newCount, List<JoystickDevice> previousJoysticks, List<JoystickDevice> currentJoysticks) {

		// Sorting by hardwareIndex first makes the later passes, including fresh id assignment,
		// run in device order.
		if(newCount > 0) {
			currentJoysticks.Sort(new Comparison<JoystickDevice>(JoystickDevice.CompareByHardwareIndex));
		}

		// Matching against previous joysticks needs both lists to be non-empty. The record passes
		// below run even when there are no previous joysticks.
		bool hasBoth = (previousCount > 0) && (newCount > 0);

		// Try to carry over the state of previously connected joysticks
		if(hasBoth) {
			// Strict runs before Relaxed, so a joystick with an exact match claims its predecessor
			// before a looser match could take it.
			this.MatchPreviousJoysticks(newCount, currentJoysticks, previousCount, previousJoysticks, JoystickRegistry.MatchMode.Strict);
			this.MatchPreviousJoysticks(newCount, currentJoysticks, previousCount, previousJoysticks, JoystickRegistry.MatchMode.Relaxed);
		}

		// Reuse the ids of joysticks that were connected at some earlier time
		this.AssignIdsFromRecords(newCount, currentJoysticks, JoystickRegistry.MatchMode.Strict);
		// Records are tried in the same Strict-then-Relaxed order, and only for joysticks still at
		// -1 after the passes above.
		this.AssignIdsFromRecords(newCount, currentJoysticks, JoystickRegistry.MatchMode.Relaxed);

		// All devices that still have no id get new ones
		for(int i = 0; i < newCount; i++) {
			JoystickDevice joystick = currentJoysticks[i];

			// New wrappers start with inputManagerId -1, so any id of 0 or more means an earlier
			// pass assigned it.
			if(joystick == null || joystick.inputManagerId >= 0) continue;

			// Takes the lowest id no joystick in the list holds. A new record is then stored so
			// the device can get the same ids after a later reconnect.
			joystick.inputManagerId = this.GetFirstFreeInputManagerId(currentJoysticks);
			joystick.rewiredId = this.getNewJoystickId();
			this.registry.AddRecord(joystick);
		}

		// The final order is by inputManagerId, which is the order the rest of this class iterates
		// in.
		currentJoysticks.Sort(new Comparison<JoystickDevice>(JoystickDevice.CompareByInputManagerId));
	}

	private bool IsIdUnused(List<JoystickDevice> list, int id) {
		// Returns false as soon as a non-null joystick holds the id. On an empty list every id is
		// unused.
		int count = list.Count;

		int i;

		for(i = 0; i < count; i++) {
			if(list[i] == null) continue;

			if(list[i].inputManagerId != id) continue;

			return false;
		}

		return true;
	}

	private int GetFirstFreeInputManagerId(List<JoystickDevice> list) {
		// Counts up from 0 and returns the first id that no joystick holds. Unassigned joysticks
		// hold -1, so they never block an id. Example: held ids 0, 2 and -1 give 1.
		int id = 0;

		while(true) {
			int count = list.Count;

			bool used = false;

			int i;

			for(i = 0; i < count; i++) {
				if(list[i] == null || list[i].inputManagerId != id) continue;

				used = true;
				break;
			}

			if(!used) return id;

			id++;
		}
	}

	// Check if an ID number is contained in the list
	private bool ContainsRewiredId(List<JoystickDevice> list, int id) {
		// A null list holds no ids. This check keeps previous joysticks and records from handing
		// out a rewiredId that a current joystick already has.
		if(list == null) return false;
		int i;

		for(i = 0; i < list.Count; i++) {
			if(list[i].rewiredId != id) continue;

			return true;
		}

		return false;
	}

	private void MatchPreviousJoysticks(int currentCount, List<JoystickDevice> currentJoysticks, int previousCount, List<JoystickDevice> previousJoysticks, JoystickRegistry.MatchMode mode) {
		JoystickDevice current;

		int i;

		JoystickDevice previous;
		int j;

		// IsSameJoystick returns only 0 or 2, so both modes need a full match. What differs is the
		// exact flag for the raw device comparison: Strict sets it and Relaxed clears it.
		int requiredScore = (mode == JoystickRegistry.MatchMode.Strict) ? 2 : 1;
		bool exact = (mode == JoystickRegistry.MatchMode.Strict);

		for(i = 0; i < currentCount; i++) {
			current = currentJoysticks[i];

			// Joysticks that already have an id are passed over, so the Relaxed pass only looks at
			// joysticks the Strict pass left.
			if(current == null || current.inputManagerId >= 0) continue;

			for(j = 0; j < previousCount; j++) {
				previous = previousJoysticks[j];

				// A previous joystick whose rewiredId a current joystick already holds is skipped.
				// Once its ids have been copied over, it is not offered to another joystick.
				if(previous == null || this.ContainsRewiredId(currentJoysticks, previous.rewiredId)) continue;

				if(current.IsSameJoystick(previous, exact) < requiredScore) continue;

				// Copies the ids together with the raw and mapped input state, then updates or
				// adds the registry record for those ids.
				current.CopyStateFrom(previous);

				this.registry.RegisterJoystick(current);
			}
		}
	}

	/// <summary>
	/// Gives still-unassigned joysticks the ids from a matching stored record. A joystick with no
	/// matching unused record keeps waiting for a fresh id.
	/// </summary>
	private void AssignIdsFromRecords(int count, List<JoystickDevice> list, JoystickRegistry.MatchMode mode) {
		JoystickDevice joystick;

		int i;

		for(i = 0; i < count; i++) {
			joystick = list[i];

			// Only joysticks still at -1 are considered.
			if(joystick == null || joystick.inputManagerId >= 0) continue;

			JoystickRegistry.JoystickRecord record = this.FindUnusedRecord(joystick, list, mode);

			if(record == null) continue;

			int id = record.inputManagerId;

			// A record with a negative inputManagerId gives nothing; FindUnusedRecord already
			// skips such records.
			if(id < 0) continue;

			// If another joystick now holds the stored inputManagerId, the lowest free id is used
			// and written back to the record; the record's rewiredId is kept. Example: the record
			// says 1, a current joystick holds 1 and none holds 0, so the id becomes 0.
			if(!this.IsIdUnused(list, id)) {
				id = this.GetFirstFreeInputManagerId(list);
				record.inputManagerId = id;
			}

			joystick.inputManagerId = id;
			joystick.rewiredId = record.rewiredId;

			// Registering by rewiredId brings the record's hardware fields up to date and removes
			// any other records with that rewiredId.
			this.registry.RegisterJoystick(joystick);
		}
	}

	private JoystickRegistry.JoystickRecord FindUnusedRecord(JoystickDevice joystick, List<JoystickDevice> list, JoystickRegistry.MatchMode mode) {

		// Returns the first record, in list order, that has an inputManagerId of 0 or more,
		// matches the joystick in the given mode, and has a rewiredId no joystick in the list
		// holds. Returns null when none does.
		var records = this.registry.records;

		int i = 0;

		while(i < records.Count) {

			if(records[i].inputManagerId < 0 || !records[i].IsMatch(joystick, mode, false) || this.ContainsRewiredId(list, records[i].rewiredId)) {
				i++;

				continue;
			}

			return records[i];

		}

		return null;
	}

	private void RefreshJoysticks() { // Update controller list if a controller has been connected or disconnected

		var devices = this.GetCurrentDevices();

		// A rebuild, with its connect and disconnect events, happens only when the device set
		// differs.
		if(this.HaveDevicesChanged(devices)) {
			this.RebuildJoysticks(devices);
		}

		// Both flags are reset even when nothing changed, so element events are accepted again.
		this.devicesChanged = false;
		this.isReady = true; // done checking now
	}

	private bool HaveDevicesChanged(List<HidDevice> devices) {

		// Any unavailable joystick counts as a change, without looking at the device list.
		for(int i = 0; i < this.joystickCount; i++) {
			if(this.joysticks[i] != null && !this.joysticks[i].IsAvailable) return true;
		}

		int count = devices.Count;

		// See if every new device is already in the list
		for(int i = 0; i < count; i++) {
			// Each device must match a current joystick exactly; a device without a match is new.
			bool found = false;

			for(int j = 0; j < this.joystickCount; j++) {
				if(!devices[i].Matches(this.joysticks[j].rawJoystick, true)) continue;

				found = true;
				break;
			}

			if(!found) return true;
		}

		// The reverse check catches a joystick whose device is gone, which the forward check
		// cannot see while every device still has a partner.
		for(int i = 0; i < this.joystickCount; i++) {
			if(this.joysticks[i] == null) continue;

			// See if this controller is present in the new list
			bool found = false;

			for(int j = 0; j < count; j++) {
				if(!this.joysticks[i].rawJoystick.Matches(devices[j], true)) continue;

				found = true;
				break;
			}

			if(!found) return true;
		}

		return false; // no entries were different
	}

	private void SendConnectionEvent(JoystickDevice joystick, bool connected) {
		if(connected) {
			// Connections carry a BridgedController built from the joystick; disconnections carry
			// only its rewiredId.
			if(this._DeviceConnectedEvent != null) this._DeviceConnectedEvent(joystick.ToBridgedController());
		} else {
			if(this._DeviceDisconnectedEvent != null) this._DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
		}
	}

#endregion

#region Utilities

	/// <summary>
	/// Handles input from the system joystick manager threaded loop.
	/// </summary>
	private void OnElementChanged(JoystickElement element, int elementType, int stickIndex, int elementIndex, int value) {

		// Events are dropped while the device list is not ready, for a null element, or when
		// joystick input is not allowed and the application does not run in the background. The
		// last two conditions are grouped because && binds tighter than ||.
		if(!this.isReady || element == null || !ReInput.IsInputAllowed(ControllerType.Joystick) && !ReInput.applicationRunInBackground) return;

		lock(this.queueLock) {

			// The timestamp is taken from ReInput.realTime at enqueue time, not when the event is
			// applied in Update.
			var pendingEvent = PendingJoystickEvent.Acquire(element, elementType, stickIndex, elementIndex, value, ReInput.realTime);

			this.eventQueue.Enqueue(pendingEvent);
		}

	}

	private void OnDeviceAttached() {

		// Queued events refer to elements of the old device set, so they are discarded before the
		// refresh is flagged.
		this.ClearEventQueue();
		this.SystemDeviceConnected();
	}

	private void OnDeviceDetached() {

		this.ClearEventQueue();
		this.SystemDeviceDisconnected();
	}

	private void ClearEventQueue() {

		lock(this.queueLock) {

			while(this.eventQueue.Count > 0) {
				var pendingEvent = this.eventQueue.Dequeue();

				PendingJoystickEvent.Release(pendingEvent);
			}

		}

	}

	private void OnApplicationFocusChanged(bool hasFocus) {
		// Queued input is discarded only when focus is lost, the application does not run in the
		// background, and joystick input is not allowed.
		if(!hasFocus && !ReInput.applicationRunInBackground && !ReInput.IsInputAllowed(ControllerType.Joystick)) {
			lock(this.queueLock) {
				this.ClearEventQueue();
			}
		}
	}

#endregion

	// Subclasses

	private class JoystickDevice : IDisposable, IInputManagerJoystick, IInputManagerJoystickPublic {

		#region Members

		/// <summary>
		/// Wraps one raw device. Raw element values arrive through SetElementValue or native
		/// polling, and Update maps them through the hardware map into axisValues and buttonStates,
		/// which FillData copies out. The hardware counts keep the device's own element counts,
		/// while axisCount and buttonCount take the map's counts. The source type constants are
		/// compared with a custom map element's sourceType.
		/// </summary>
		private const int CustomSourceTypeButton = 0;
		private const int CustomSourceTypeAxis = 1;
		private const int CustomSourceTypeHat = 2;

		/// <summary>
		/// Both ids start at -1 and are set by the manager's id assignment.
		/// </summary>
		private int rewiredIdValue;
		private int inputManagerIdValue;
		private int systemIdValue;
		public readonly int hardwareIndex;
		public Guid hardwareGuid;
		public String controllerName;
		public readonly HidDevice rawJoystick;
		public readonly int stickCount;
		public int axisCount;
		public int buttonCount;
		public readonly int hardwareAxisCount;
		public readonly int hardwareButtonCount;
		public readonly int hardwareHatCount;
		/// <summary>
		/// Used by Native devices only. Hid devices keep their raw axes and hats in sticks.
		/// </summary>
		public readonly float[] hardwareAxisValues;
		public readonly int[] hardwareHatValues;
		public readonly ButtonState[] hardwareButtons;
		public readonly StickState[] sticks;
		public readonly SimpleButtonState[] buttonStates;
		public readonly float[] axisValues;

		private readonly bool[] axisActivated; // stores whether each axis has ever reported a non-zero value
		private HardwareJoystickMap_InputManager hardwareMap = null;
		private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareMap;
		private readonly Action wakeSystem;
		/// <summary>
		/// Set when the hardware map's guid is empty. Unknown-controller hats are built only in
		/// that case.
		/// </summary>
		private bool isUnknownController;
		private bool hasReceivedInput = false;
		/// <summary>
		/// Holds the last frame in which the wake callback ran, so the callback runs at most once
		/// per frame however many elements change.
		/// </summary>
		private uint lastUpdateFrame = 0U;
		private bool isDisposed = false;

		#endregion

		#region Public properties

		[CustomObfuscation(rename=false)]
		public int rewiredId {
			get { return this.rewiredIdValue; }
			set { this.rewiredIdValue = value; }
		}

		[CustomObfuscation(rename=false)]
		public int inputManagerId {
			get { return this.inputManagerIdValue; }
			set { this.inputManagerIdValue = value; }
		}

		[CustomObfuscation(rename=false)]
		public string name {
			// A controller name of exactly "Unknown Controller" is replaced by the raw device's
			// product name.
			get { return this.controllerName == "Unknown Controller" ? this.rawJoystick.ProductName : this.controllerName; }
		}

		[CustomObfuscation(rename=false)]
		public long? systemId {
			get { return this.systemIdValue; }
		}

		[CustomObfuscation(rename=false)]
		public int unityId {
			// No Unity joystick id is kept; this is always 0.
			get { return 0; }
		}

		[CustomObfuscation(rename=false)]
		public Guid instanceGuid {
			// Guid.Empty once the joystick is unavailable. persistentGuid returns this same value.
			get { return this.IsAvailable ? this.rawJoystick.InstanceGuid : Guid.Empty; }
		}

		[CustomObfuscation(rename=false)]
		public Guid persistentGuid {
			get { return this.instanceGuid; }
		}

		[CustomObfuscation(rename=false)]
		public Controller.Extension extension {
			// Null when the joystick is unavailable.
			get { return this.IsAvailable ? this.rawJoystick.Extension : null; }
		}

		#endregion

		#region Public methods

		[CustomObfuscation(rename=false)]
		public void SetVibration(float amount, int motorIndex) {
			// Silently ignored when the joystick is unavailable or the device has no force
			// feedback.
			if(!this.IsAvailable || this.rawJoystick == null) return;

			if(!this.rawJoystick.HasForceFeedback) return;

			this.rawJoystick.SetVibration(motorIndex, amount, false);
		}

		[CustomObfuscation(rename=false)]
		public void StopVibration() {
			if(!this.IsAvailable) return;

			if(this.rawJoystick != null && this.rawJoystick.HasForceFeedback) {
				this.rawJoystick.StopVibration();
			}
		}

		#endregion
		#region Constructors

		public JoystickDevice(HidDevice joystick, int hardwareIndex, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Action wakeSystemDelegate) {
			// Only Hid devices have sticks; their count comes from the device cast to
			// FallbackJoystickFactory, and other device types get none.
			this.rawJoystick = joystick;
			this.getHardwareMap = getHardwareJoystickMap_InputManager;
			this.wakeSystem = wakeSystemDelegate;

			// Save info
			this.stickCount = joystick.DeviceType == JoystickDeviceType.Hid ? ((FallbackJoystickFactory)joystick).StickCount : 0;
			// Axis and button counts start from the device and are replaced by the map's counts in
			// LoadHardwareMap. The hardware counts keep the device's values.
			this.axisCount = joystick.TotalStickAxisCount;
			this.buttonCount = joystick.ButtonCount;
			this.hardwareAxisCount = this.axisCount;
			this.hardwareButtonCount = this.buttonCount;
			this.hardwareHatCount = joystick.TotalStickHatCount;
			this.inputManagerIdValue = -1;
			this.rewiredIdValue = -1;
			this.systemIdValue = joystick.SystemId;
			this.hardwareIndex = hardwareIndex;

			// Must run before the arrays below are sized, because it sets axisCount and
			// buttonCount. CreateButtonStates also reads the map.
			this.LoadHardwareMap(); // get hardware map

			this.hardwareGuid = this.hardwareMap.hardwareMapIdentifier.guid;
			this.controllerName = this.hardwareMap.controllerName;
			// An empty map guid marks an unknown controller.
			this.isUnknownController = this.hardwareGuid == Guid.Empty;

			this.sticks = new StickState[this.stickCount];

			// Hid devices get one StickState per stick and empty flat arrays. Native devices get
			// flat axis and hat arrays, which UpdateNativeValues fills. Any other device type
			// throws.
			switch(joystick.DeviceType) {
				case JoystickDeviceType.Hid:

					int i;

					for(i = 0; i < this.stickCount; i++) {
						this.sticks[i] = new StickState(((FallbackJoystickFactory)joystick).GetStick(i));
					}

					this.hardwareAxisValues = new float[0];
					this.hardwareHatValues = new int[0];

					ArrayTools.Fill(this.hardwareAxisValues, -1f);

					break;

				case JoystickDeviceType.Native:
					this.hardwareAxisValues = new float[this.hardwareAxisCount];
					this.hardwareHatValues = new int[this.hardwareHatCount];
					break;
				default:
					throw new NotImplementedException();
			}

			this.hardwareButtons = this.CreateHardwareButtons(this.hardwareButtonCount);
			this.buttonStates = this.CreateButtonStates(this.buttonCount);
			// Mapped arrays use the map's counts; hardware button states use the device's count.
			this.axisValues = new float[this.axisCount];
			this.axisActivated = new bool[this.axisCount];

			// Runs last, so the sticks already exist to receive the calibrated zero values.
			this.CalibrateAxes();

		}

		#endregion

		#region Helper properties

		public bool IsAvailable {
			// Disposal, or a device without valid elements, turns most members below into no-ops.
			get { return !this.isDisposed && (this.rawJoystick != null && this.rawJoystick.HasValidElements); }
		}

		#endregion

		#region Helper methods

		// 0 = no match
		// 2 = match

		public int IsSameJoystick(JoystickDevice other, bool exact) {

			// An unavailable joystick never matches. A shared rewiredId counts as a match before
			// the raw devices are compared, and exact is passed through to that comparison.
			if(!this.IsAvailable) return 0;

			if(other.rewiredIdValue == this.rewiredIdValue) return 2;

			if(other.rawJoystick.Matches(this.rawJoystick, exact)) return 2;

			return 0;
		}

		public void SetElementValue(ElementType elementType, int stickIndex, int elementIndex, int value, double timestamp) {

			if(!this.IsAvailable) return;

			// Button events carry no stick, so a pad with buttons only has none to check.
			if(elementType != ElementType.Button && (stickIndex < 0 || stickIndex >= this.stickCount)) throw new ArgumentOutOfRangeException("stickIndex");

			StickState stick = elementType == ElementType.Button ? null : this.sticks[stickIndex];

			switch(elementType) {
				case ElementType.XAxis:
					// X and Y throw when the stick lacks that axis. Other axes, hats and buttons
					// throw through their own range checks.
					if(!stick.hasXAxis) throw new Exception("Stick " + stickIndex + " has no X-Axis but a value was assigned to it!");
					// Values are stored raw; NormalizeAxis scales them when UpdateAxes reads them.
					stick.xAxisValue = new TimedAxisValue(value, timestamp);
					break;

				case ElementType.YAxis:
					if(!stick.hasYAxis) throw new Exception("Stick " + stickIndex + " has no Y-Axis but a value was assigned to it!");
					stick.yAxisValue = new TimedAxisValue(value, timestamp);
					break;

				case ElementType.OtherAxis:
					stick.SetAxisValue(elementIndex, value, timestamp);
					break;

				case ElementType.Hat:
					stick.SetHatValue(elementIndex, value, timestamp);
					break;

				case ElementType.Button:
					this.SetButtonValue(elementIndex, value, timestamp);
					break;

				default:
					throw new NotImplementedException();

			}

		}

		private void SetButtonValue(int buttonIndex, int value, double timestamp) {

			if(!this.IsAvailable) return;

			// An index outside the hardware button range throws. In range, the timestamped path of
			// ButtonState.SetValue is used.
			if(buttonIndex >= 0 && buttonIndex < this.hardwareButtonCount) {
				this.hardwareButtons[buttonIndex].SetValue(value, timestamp, true);
				return;
			}

			throw new ArgumentOutOfRangeException("hardwareButtonIndex");
		}

		public void CopyStateFrom(JoystickDevice other) {
			// Nothing is copied into an unavailable joystick, not even the ids.
			if(!this.IsAvailable) return;

			if(other == null) return;

			// Ids are copied first, then each array element by element up to the shorter length,
			// so devices with different counts copy only their common part.
			this.inputManagerIdValue = other.inputManagerIdValue;
			this.rewiredIdValue = other.rewiredIdValue;

			int i;

			for(i = 0; i < Rewired.Utils.MathTools.Min(this.hardwareAxisValues.Length, other.hardwareAxisValues.Length); i++) {
				this.hardwareAxisValues[i] = other.hardwareAxisValues[i];
			}

			for(i = 0; i < Rewired.Utils.MathTools.Min(this.hardwareHatValues.Length, other.hardwareHatValues.Length); i++) {
				this.hardwareHatValues[i] = other.hardwareHatValues[i];
			}

			for(i = 0; i < Rewired.Utils.MathTools.Min(this.hardwareButtons.Length, other.hardwareButtons.Length); i++) {
				this.hardwareButtons[i].CopyStateFrom(other.hardwareButtons[i]);
			}

			for(i = 0; i < Rewired.Utils.MathTools.Min(this.sticks.Length, other.sticks.Length); i++) {
				this.sticks[i].CopyStateFrom(other.sticks[i]);
			}

			for(i = 0; i < Rewired.Utils.MathTools.Min(this.buttonStates.Length, other.buttonStates.Length); i++) {
				this.buttonStates[i].CopyStateFrom(other.buttonStates[i]);
			}

			for(i = 0; i < Rewired.Utils.MathTools.Min(this.axisValues.Length, other.axisValues.Length); i++) {
				this.axisValues[i] = other.axisValues[i];
			}

			for(i = 0; i < Rewired.Utils.MathTools.Min(this.axisActivated.Length, other.axisActivated.Length); i++) {
				this.axisActivated[i] = other.axisActivated[i];
			}

			// hasReceivedInput carries over too, so a reconnected device that had input keeps
			// reporting it.
			this.hasReceivedInput = other.hasReceivedInput;
		}
		#region Internal Input

		public void SetUpdateLoop(UpdateLoopType updateLoop) {
			if(!this.IsAvailable) return;

			int i;

			// Only hardware buttons hold loop state; mapped button states are plain values.
			for(i = 0; i < this.hardwareButtonCount; i++) {
				if(this.hardwareButtons[i] == null) continue;

				this.hardwareButtons[i].SetUpdateLoop(updateLoop);
			}

		}


		[CustomObfuscation(rename=false)]
		public void Update() {
			if(!this.IsAvailable) return;

			// The raw device updates first. Native devices then copy its polled values into the
			// flat arrays, and only after that are mapped axes and buttons derived.
			this.rawJoystick.Update();

			if(this.rawJoystick.DeviceType == JoystickDeviceType.Native) {
				this.UpdateNativeValues();
			}

			this.UpdateAxes();
			this.UpdateButtons();

		}

		public void ClearWasTrueThisFrame() {

			if(!this.IsAvailable) return;

			// The raw device is told the frame's update is finished before the button flags are
			// cleared.
			this.rawJoystick.UpdateFinished();

			int i;

			for(i = 0; i < this.hardwareButtonCount; i++) {
				if(this.hardwareButtons[i] == null) continue;

				this.hardwareButtons[i].ClearWasTrueThisFrame();
			}
		}

		/// <summary>
		/// Unlike ClearWasTrueThisFrame, this ignores availability and clears every loop entry of
		/// each button, not only the current one.
		/// </summary>
		public void ClearButtonsWasTrueThisFrame() {
			int i;

			for(i = 0; i < this.hardwareButtonCount; i++) {
				if(this.hardwareButtons[i] == null) continue;

				this.hardwareButtons[i].ClearButtonsWasTrueThisFrame();
			}
		}

		[CustomObfuscation(rename=false)]
		public void FillData(ControllerDataUpdater dataUpdater) {
			if(!this.IsAvailable) return;

			// A count mismatch with the data object throws instead of copying part of the data.
			int i, j;

			// Axes
			if(axisCount != dataUpdater.axisCount) throw new Exception("This controller signature does not match the data object!");

			//Buttons
			if(buttonCount != dataUpdater.buttonCount) throw new Exception("This controller signature does not match the data object!");

			// Axes
			for(i = 0; i < this.axisCount; i++) {
				dataUpdater.axisValues[i] = this.axisValues[i];
				dataUpdater.axisHasBeenPressedOSXLinux[i] = this.axisActivated[i];
			}

			// Buttons
			for(j = 0; j < this.buttonCount; j++) {
				// Pressure-sensitive buttons write their analog value to buttonPressureValues. The
				// others write a bool to buttonValues, true for any value above 0.
				if(this.buttonStates[j].IsPressureSensitive) {
					dataUpdater.buttonPressureValues[j] = this.buttonStates[j].Value;
				} else {
					dataUpdater.buttonValues[j] = this.buttonStates[j].Value > 0f;
				}
			}

			// The data object's flag is only ever set to true here, never cleared.
			if(hasReceivedInput && !dataUpdater.hasReceivedInput) dataUpdater.hasReceivedInput = true;
		}

		#endregion


		// Public utility functions

		public BridgedControllerHWInfo CreateHardwareInfo() {

			// Returns null for an unavailable joystick. LoadHardwareMap calls this during
			// construction to look up the map.
			if(!this.IsAvailable) return null;

			var info = new BridgedControllerHWInfo();

			this.FillHardwareInfo(info);

			return info;
		}

		[CustomObfuscation(rename=false)]
		public BridgedController ToBridgedController() {

			if(!this.IsAvailable) return null;

			var controller = new BridgedController();

			this.FillHardwareInfo(controller);

			return controller;
		}

		[CustomObfuscation(rename=false)]
		public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {

			// Built from rewiredIdValue alone, so it works for an unavailable joystick too.
			return new ControllerDisconnectedEventArgs(this.rewiredIdValue);
		}

		// Private functions

		private void UpdateAxes() { // platform input from platform

			// The platform is taken from the hardware map, not from the device. OSX maps read axes
			// from sticks and hardware buttons; internal driver maps read the flat Native arrays.
			// Any other platform throws.
			if(this.axisCount <= 0) return;

			InputPlatform platform = this.hardwareMap.map.platform;

			if(platform == InputPlatform.OSX) {
				HardwareJoystickMap.Platform_OSX_Base.Axis[] axes = ((HardwareJoystickMap.Platform_OSX_Base)this.hardwareMap.map).Axes_orig;

				if(axes == null) return;

				for(int i = 0; i < axes.Length; i++) {
					// A map with more axes than axisCount throws at the first extra axis. A map
					// with fewer leaves the remaining values unchanged.
					if(i >= this.axisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");

					float value = this.GetOsxAxisValue(axes[i]);

					// Wake the system once per frame when an axis changes
					if(this.lastUpdateFrame != ReInput.absFrame && HasChanged(this.axisValues[i], value)) {
						if(this.wakeSystem != null) this.wakeSystem();
						this.lastUpdateFrame = ReInput.absFrame;
					}

					this.axisValues[i] = value;

					// axisActivated and hasReceivedInput only ever go from false to true, on the
					// first non-zero value.
					if(!this.axisActivated[i] && value != 0f) this.axisActivated[i] = true;

					if(!this.hasReceivedInput && value != 0f) this.hasReceivedInput = true;
				}

			} else if(platform == InputPlatform.InternalInputDriver) {
				HardwareJoystickMap.Platform_InternalDriver_Base.Axis[] axes = ((HardwareJoystickMap.Platform_InternalDriver_Base)this.hardwareMap.map).Axes_orig;

				if(axes == null) return;

				for(int i = 0; i < axes.Length; i++) {
					if(i >= this.axisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");

					float value = this.GetInternalAxisValue(axes[i]);

					if(this.lastUpdateFrame != ReInput.absFrame && HasChanged(this.axisValues[i], value)) {
						if(this.wakeSystem != null) this.wakeSystem();
						this.lastUpdateFrame = ReInput.absFrame;
					}

					this.axisValues[i] = value;

					if(!this.axisActivated[i] && value != 0f) this.axisActivated[i] = true;

					if(!this.hasReceivedInput && value != 0f) this.hasReceivedInput = true;
				}

			} else {
				throw new ArgumentNullException();
			}

		}

		private void UpdateButtons() {

			if(this.buttonCount <= 0) return;

			InputPlatform platform = this.hardwareMap.map.platform;

			if(platform == InputPlatform.OSX) {
				HardwareJoystickMap.Platform_OSX_Base.Button[] buttons = ((HardwareJoystickMap.Platform_OSX_Base)this.hardwareMap.map).Buttons_orig;

				if(buttons == null) return;

				for(int i = 0; i < buttons.Length; i++) {
					if(i >= this.buttonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");

					float value = this.GetOsxButtonValue(buttons[i]);

					// Wake the system once per frame when a button changes state
					if(this.lastUpdateFrame != ReInput.absFrame && this.buttonStates[i].Value > 0f != value > 0f) {
						if(this.wakeSystem != null) this.wakeSystem();
						this.lastUpdateFrame = ReInput.absFrame;
					}

					this.buttonStates[i].Value = value;

					if(!this.hasReceivedInput && this.buttonStates[i].Value > 0f) this.hasReceivedInput = true;
				}

			} else if(platform == InputPlatform.InternalInputDriver) {
				HardwareJoystickMap.Platform_InternalDriver_Base.Button[] buttons = ((HardwareJoystickMap.Platform_InternalDriver_Base)this.hardwareMap.map).Buttons_orig;

				if(buttons == null) return;

				for(int i = 0; i < buttons.Length; i++) {
					if(i >= this.buttonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");

					// The internal driver gives a bool, turned into 1 or 0, so its buttons have no
					// analog range.
					float value = this.GetInternalButtonValue(buttons[i]) ? 1f : 0f;

					if(this.lastUpdateFrame != ReInput.absFrame && this.buttonStates[i].Value > 0f != value > 0f) {
						if(this.wakeSystem != null) this.wakeSystem();
						this.lastUpdateFrame = ReInput.absFrame;
					}

					this.buttonStates[i].Value = value;

					if(!this.hasReceivedInput && this.buttonStates[i].Value > 0f) this.hasReceivedInput = true;
				}

			} else {
				throw new ArgumentNullException();
			}
		}

		private float GetOsxAxisValue(HardwareJoystickMap.Platform_OSX_Base.Axis axis) {
			if(axis == null) return 0f;

			// Button sources return the button's value, negated for a negative contribution.
			// Indices from 128 up, or outside the hardware range, give 0.
			if(axis.sourceType == HardwareElementSourceTypeWithHat.Button) {
				int buttonIndex = axis.sourceButton;

				if(buttonIndex < 0 || buttonIndex >= this.hardwareButtonCount) return 0f;

				if(buttonIndex < 128) {
					float value = this.hardwareButtons[buttonIndex].Value;

					if(MathTools.Approximately(value, 0f)) return 0f;

					if(axis.buttonAxisContribution == Pole.Negative) value *= -1f;

					return value;
				}

			} else if(axis.sourceType == HardwareElementSourceTypeWithHat.Axis) {

				// Axis sources read the stick's raw X, Y or extra axis through GetStickAxisValue.
				// A missing stick gives 0.
				if(axis.sourceAxis == OSXAxis.None) return 0f;

				StickState stick = this.GetStick(axis.sourceStick);

				if(stick == null) return 0f;

				return this.GetStickAxisValue(stick, axis.sourceAxis, axis.sourceOtherAxis);

			} else if(axis.sourceType == HardwareElementSourceTypeWithHat.Hat) {

				StickState stick = this.GetStick(axis.sourceStick);

				if(stick == null) return 0f;

				int hatIndex = axis.sourceHat;

				if(hatIndex < 0) return 0f;

				if(hatIndex >= stick.hatCount) return 0f;

				// Hat sources need an index below both the stick's hat count and 4, and a hat
				// value of 0 or more.
				if(hatIndex >= 4) return 0f;

				int hatValue = stick.hatValues[hatIndex].Value;

				if(hatValue < 0) return 0f;

				float value = this.GetHatAxisValue(hatValue, axis.sourceHatDirection == AxisDirection.Horizontal ? AxisDirection.Horizontal : AxisDirection.Vertical);

				// A Positive range keeps only values of 0 or more; any range other than Positive
				// and Full keeps only values of 0 or less. Example: a hat reading 22500 on a
				// horizontal Positive axis gets -1 from GetHatAxisValue and is returned as 0.
				if(axis.sourceHatRange == AxisRange.Positive) {
					if(value < 0f) return 0f;
				} else if(axis.sourceHatRange != AxisRange.Full) {
					if(value > 0f) return 0f;
				}

				// Inversion runs after the range filter, so an inverted Positive range yields 0 or
				// -1.
				if(axis.invert) {
					value *= -1f;
				}

				return value;

			}

			return 0f;
		}

		/// <summary>
		/// Extra axes require an index below both otherAxisCount and 14.
		/// </summary>
		private float GetStickAxisValue(StickState stick, OSXAxis axis, int otherAxisIndex) {
			if(stick == null) return 0f;

			switch(axis) {
				case OSXAxis.X:
					return this.NormalizeAxis(stick.xAxisValue.Value);

				case OSXAxis.Y:
					return this.NormalizeAxis(stick.yAxisValue.Value);

				case OSXAxis.Extra:
					if(otherAxisIndex < 0) return 0f;
					if(otherAxisIndex >= stick.otherAxisCount) return 0f;
					if(otherAxisIndex >= 14) return 0f;
					return this.NormalizeAxis(stick.additionalAxisValues[otherAxisIndex].Value);
			}

			return 0f;
		}

		private float GetOsxButtonValue(HardwareJoystickMap.Platform_OSX_Base.Button button) {

			if(button == null) return 0f;

			if(button.sourceType == HardwareElementSourceTypeWithHat.Button) {

				// Any listed button being pressed zeroes this one before its own source is read.
				if(button.ignoreIfButtonsActive) {
					int i;

					for(i = 0; i < button.ignoreIfButtonsActiveButtons.Length; i++) {
						if(this.hardwareButtons[button.ignoreIfButtonsActiveButtons[i]].IsPressed) return 0f; // another button that overrides this one is currently down
					}
				}

				// Needs every required button pressed. An empty list gives 0, because hasRequired
				// stays false.
				if(button.requireMultipleButtons) {
					bool hasRequired = false;

					int i;

					for(i = 0; i < button.requiredButtons.Length; i++) {
						if(this.hardwareButtons[button.requiredButtons[i]].IsPressed == false) return 0f;

						hasRequired = true;
					}

					return hasRequired ? 1f : 0f;
				}

				int buttonIndex = button.sourceButton;

				if(buttonIndex < 0) return 0f;

				if(buttonIndex >= hardwareButtonCount) return 0f;

				// Only indices below 128 are read; higher ones fall through to 0.
				if(buttonIndex < 128) {
					return this.hardwareButtons[buttonIndex].Value;
				}

			} else if(button.sourceType == HardwareElementSourceTypeWithHat.Axis) {

				if(button.sourceAxis == OSXAxis.None) return 0f;

				StickState stick = this.GetStick(button.sourceStick);

				if(stick == null) return 0f;

				// Axis sources give 1 only beyond the dead zone and on the configured side.
				// Example: dead zone 0.2, value -0.5 and Negative pole give 1; the same value with
				// Positive pole gives 0.
				float value = this.GetStickAxisValue(stick, button.sourceAxis, button.sourceOtherAxis);

				if(Rewired.Utils.MathTools.Abs(value) <= button.axisDeadZone) return 0f;

				if(button.sourceAxisPole == Pole.Negative) {
					if(value > 0f) {
						return 0f;
					}
				} else {
					if(value < 0f) {
						return 0f;
					}
				}

				return 1f;

			} else if(button.sourceType == HardwareElementSourceTypeWithHat.Hat) {

				StickState stick = this.GetStick(button.sourceStick);

				if(stick == null) return 0f;

				int hatIndex = button.sourceHat;

				if(hatIndex < 0) return 0f;
				if(hatIndex >= stick.hatCount) return 0f;

				// Each hat direction maps to an index 0 to 7 in the order listed, and
				// GetHatButtonValue multiplies that index by 4500.
				if(hatIndex < 4) {
					int hatValue = stick.hatValues[hatIndex].Value;

					HatDirection direction = button.sourceHatDirection;

					switch(direction) {
						case HatDirection.Up:
							return this.GetHatButtonValue(hatValue, 0, button.sourceHatType);

						case HatDirection.UpRight:
							return this.GetHatButtonValue(hatValue, 1, button.sourceHatType);

						case HatDirection.Right:
							return this.GetHatButtonValue(hatValue, 2, button.sourceHatType);

						case HatDirection.DownRight:
							return this.GetHatButtonValue(hatValue, 3, button.sourceHatType);

						case HatDirection.Down:
							return this.GetHatButtonValue(hatValue, 4, button.sourceHatType);

						case HatDirection.DownLeft:
							return this.GetHatButtonValue(hatValue, 5, button.sourceHatType);

						case HatDirection.Left:
							return this.GetHatButtonValue(hatValue, 6, button.sourceHatType);

						case HatDirection.UpLeft:
							return this.GetHatButtonValue(hatValue, 7, button.sourceHatType);

					}
				}

			}

			return 0f;
		}

		private float GetHatButtonValue(int hatValue, int direction, HatType hatType) {
			if(hatValue < 0) return 0f; // hat not pressed

			// For an unknown controller, InputTools.HandleForced4WayHatsOnUnknownControllers may
			// change hatType and can zero the direction outright.
			if(this.hardwareMap.isUnknownController && !InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref hatType)) return 0f;

			// A direction's centre is 4500 times its index. Eight-way hats match only that exact
			// value; four-way hats accept anything strictly within 9000 either side. Example:
			// Right (index 2) has centre 9000, so a four-way hat accepts 4500 and 13500 but not 0
			// or 18000.
			int center = 4500 * direction;
			int wrapLimit;
			int range;

			if(hatType == HatType.EightWay) {
				if(hatValue != center) return 0f; // only the exact position counts

				wrapLimit = 31500;
				range = 4500;
			} else {
				wrapLimit = 27000;
				range = 9000;
			}

			// Up has centre 0, so values above the wrap limit are shifted down by 36000 to lie
			// near 0. Example: four-way Up at 33000 becomes -3000, inside -9000 to 9000, and gives
			// 1. For eight-way hats the equality check above has already decided the result.
			if(direction == 0 && hatValue > wrapLimit) { // up
				hatValue = hatValue - 36000; // shift below zero
			}

			if(hatValue < center + range && hatValue > center - range) return 1f;

			return 0f;
		}

		private float GetHatAxisValue(int hatValue, AxisDirection direction) {
			if(hatValue < 0) return 0f;

			// Vertical: above 27000 or below 9000 gives 1, strictly between gives -1, and exactly
			// 9000 or 27000 gives 0. Horizontal: strictly between 0 and 18000 gives 1, above 18000
			// gives -1, and 0 or 18000 gives 0. Example: 4500 gives 1 in both directions.
			if(direction == AxisDirection.Vertical) {
				if(hatValue > 27000 || hatValue < 9000) return 1f; // Up
				if(hatValue < 27000 && hatValue > 9000) return -1f; // Down

				return 0f;
			}

			if(hatValue > 0 && hatValue < 18000) return 1f; // Right
			if(hatValue > 18000) return -1f; // Left

			return 0f;
		}

		private float NormalizeAxis(int value) {
			// Divides the magnitude by 65536, restores the sign and clamps to -1..1. Example:
			// 32768 gives 0.5, and -98304 gives -1.5, clamped to -1.
			if(value == 0) return 0f;
			return MathTools.Clamp(MathTools.Abs(value) / 65536f * MathTools.Sign(value), -1f, 1f);
		}

		private StickState GetStick(int index) {

			if(index < 0 || index >= stickCount || index >= 4) return null; // only support first 4 sticks

			return this.sticks[index];
		}

		// Utilities

		private ButtonState[] CreateHardwareButtons(int count) {

			// Each hardware button asks the raw device whether its index is pressure sensitive.
			var buttons = new ButtonState[count];

			int i;

			for(i = 0; i < count; i++) {
				buttons[i] = new ButtonState(this.rawJoystick.IsButtonPressureSensitive(i));
			}

			return buttons;
		}


		private SimpleButtonState[] CreateButtonStates(int count) {
			var states = new SimpleButtonState[count];

			int i;
			bool pressureSensitive;
			HardwareJoystickMap.Platform_OSX_Base.Button button;

			// Without an OSX map, no mapped button is pressure sensitive.
			HardwareJoystickMap.Platform_OSX_Base map = this.hardwareMap.map as HardwareJoystickMap.Platform_OSX_Base;

			if(map == null) {
				for(i = 0; i < count; i++) {
					states[i] = new SimpleButtonState(false);
				}

				return states;
			}


			// Mapped button i reads map entry i, so the map's button list must hold at least count
			// entries.
			for(i = 0; i < count; i++) {
				button = map.Buttons_orig[i];

				// Only a directly mapped single button can be pressure sensitive
				if(button != null && button.sourceType == HardwareElementSourceTypeWithHat.Button && button.requireMultipleButtons == false && button.sourceButton >= 0 && button.sourceButton < this.hardwareButtonCount) {
					pressureSensitive = this.rawJoystick.IsButtonPressureSensitive(button.sourceButton);
				} else {
					pressureSensitive = false;
				}

				states[i] = new SimpleButtonState(pressureSensitive);
			}

			return states;
		}

		private void CalibrateAxes() {

			if(this.axisCount <= 0) return;

			// Only OSX maps are calibrated, and only axes that come from a stick and have
			// calibrateAxis set.
			if(this.hardwareMap.map.platform != InputPlatform.OSX) return;

			HardwareJoystickMap.Platform_OSX_Base.Axis[] axes = ((HardwareJoystickMap.Platform_OSX_Base)this.hardwareMap.map).Axes_orig;

			if(axes == null) return;

			HardwareJoystickMap.Platform_OSX_Base.Axis axis;
			int i;
			float zero;

			StickState stick;
			int rawZero;
			double timestamp;
			OSXAxis sourceAxis;

			for(i = 0; i < axes.Length; i++) {
				axis = axes[i];

				if(axis.sourceType != HardwareElementSourceTypeWithHat.Axis || !axis.calibrateAxis) continue;

				stick = this.GetStick(axis.sourceStick);

				if(stick == null) continue;

				zero = axis.axisZero;

				// The map's zero is stored in raw units, so NormalizeAxis returns it before any
				// event arrives. Example: axisZero 0.5 gives 32768, which reads back as 0.5.
				rawZero = (int)(zero * 65536f);

				timestamp = ReInput.realTime;
				sourceAxis = axis.sourceAxis;

				switch(sourceAxis) {
					case OSXAxis.X:
						stick.xAxisValue = new TimedAxisValue(rawZero, timestamp);
						continue;

					case OSXAxis.Y:
						stick.yAxisValue = new TimedAxisValue(rawZero, timestamp);
						continue;

					case OSXAxis.Extra:
						// An extra axis index outside the stick's range is skipped without error.
						if(axis.sourceOtherAxis >= 0 && axis.sourceOtherAxis < stick.otherAxisCount) stick.additionalAxisValues[axis.sourceOtherAxis] = new TimedAxisValue(rawZero, timestamp);
						continue;
				}
			}
		}

		private void LoadHardwareMap() {

			// Counts change to the map's values only when a map is found. A null map logs an error
			// and leaves the device counts in place.
			this.hardwareMap = this.getHardwareMap(this.CreateHardwareInfo());

			if(this.hardwareMap == null) {
				Logger.LogError("Default hardware map not found!");

				return;
			}

			this.axisCount = this.hardwareMap.axisCount;
			this.buttonCount = this.hardwareMap.buttonCount;
		}

		private void FillHardwareInfo(BridgedControllerHWInfo info) {

			// Identity fields come from the raw device. The hardware counts are the device's own,
			// not the map's.
			info.inputManagerSource = rawJoystick.InputSource;
			info.inputSource = info.inputManagerSource;
			info.deviceType = ControlDeviceType.Joystick;
			info.hardwareIdentifier = rawJoystick.HardwareIdentifier;

			info.hw_productName = rawJoystick.ProductName;
			info.hw_productId = rawJoystick.ProductId;
			info.hw_manufacturer = rawJoystick.Manufacturer;
			info.hw_serialNumber = rawJoystick.SerialNumber;
			info.hw_vendorId = rawJoystick.VendorId;
			info.hw_version = (int)rawJoystick.Version;
			info.hw_supportsVibration = rawJoystick.HasForceFeedback;
			info.hw_localVibrationMotorCount = this.rawJoystick != null ? this.rawJoystick.ForceFeedbackMotorCount : 0;

			info.hardwareAxisCount = this.hardwareAxisCount;
			info.hardwareButtonCount = this.hardwareButtonCount;
			info.hardwareHatCount = this.hardwareHatCount;
		}

		private void FillHardwareInfo(BridgedController controller) {

			int i;

			this.FillHardwareInfo((BridgedControllerHWInfo)controller);

			// The controller keeps a reference back to this joystick as its source.
			controller.sourceJoystick = this;

			controller.gameHardwareMap = this.hardwareMap.ToGameHardwareControllerMap();
			controller.instanceName = rawJoystick.ProductName;
			controller.productName = rawJoystick.ProductName;
			controller.isXInputDevice = false;
			controller.axisCount = this.axisCount;
			controller.buttonCount = this.buttonCount;

			// Pressure sensitivity for each mapped button comes from buttonStates, as set up by
			// CreateButtonStates.
			controller.isButtonPressureSensitive = new Boolean[this.buttonCount];

			for(i = 0; i < this.buttonCount; i++) {
				controller.isButtonPressureSensitive[i] = this.buttonStates[i].IsPressureSensitive;
			}

			controller.unknownControllerHats = this.CreateUnknownControllerHats();

			controller.controllerTypeGuid = this.hardwareGuid;
			controller.controllerExtension = this.extension;
		}

		private UnknownControllerHat[] CreateUnknownControllerHats() {

			UnknownControllerHat[] hats;

			int i, firstButton;
			UnknownControllerHat.HatButtons hatButtons;
			int[] buttons;

			if(!this.isUnknownController) return null; // hats are only assigned for unknown controllers

			hats = new UnknownControllerHat[16];

			for(i = 0; i < 16; i++) {
				// Sixteen hats of eight consecutive button indices each, starting at 128: hat 0
				// uses 128 to 135 and hat 15 uses 248 to 255.
				firstButton = 128 + (i * 8);
				buttons = new int[8];

				buttons[0] = firstButton;
				buttons[1] = firstButton + 1;
				buttons[2] = firstButton + 2;
				buttons[3] = firstButton + 3;
				buttons[4] = firstButton + 4;
				buttons[5] = firstButton + 5;
				buttons[6] = firstButton + 6;
				buttons[7] = firstButton + 7;

				hatButtons = new UnknownControllerHat.HatButtons(buttons);

				hats[i] = new UnknownControllerHat(hatButtons);
			}

			return hats;
		}

		private void UpdateNativeValues() {

			HidJoystickFactory factory = this.rawJoystick as HidJoystickFactory;
			// Only a raw device that is a HidJoystickFactory is polled; otherwise the flat arrays
			// keep their values.
			if(factory == null) return;

			int i;

			for(i = 0; i < this.hardwareAxisCount; i++) {
				this.hardwareAxisValues[i] = factory.GetAxis(i);
			}

			for(i = 0; i < this.hardwareButtonCount; i++) {
				// Polled buttons use the untimestamped path, with a timestamp of 0.
				this.hardwareButtons[i].SetValue(factory.GetButton(i) ? 1 : 0, 0.0, false);
			}

			for(i = 0; i < this.hardwareHatValues.Length; i++) {
				this.hardwareHatValues[i] = factory.GetHat(i);
			}
		}

		private float GetInternalAxisValue(HardwareJoystickMap.Platform_InternalDriver_Base.Axis axis) {

			// The map element is cast to Platform_Custom.Element to read its sourceType, which is
			// compared with the constants at the top of this class.
			var element = (HardwareJoystickMap.Platform_Custom.Element)axis;

			if(element.sourceType == CustomSourceTypeAxis) {
				int axisIndex = element.sourceAxis;

				if(axisIndex < 0 || axisIndex >= this.hardwareAxisCount) return 0f;

				// Axis indices from 56 up, like button indices from 256 up, fall through to 0.
				if(axisIndex < 56) {
					return this.GetInternalAxisValue(axisIndex);
				}

			} else if(element.sourceType == CustomSourceTypeButton) {
				int buttonIndex = element.sourceButton;
				if(buttonIndex < 0 || buttonIndex >= this.hardwareButtonCount) return 0f;

				if(buttonIndex < 256) {
					bool pressed = this.hardwareButtons[buttonIndex].IsPressed;

					if(!pressed) return 0f;

					// A pressed button gives 1 for a positive contribution and -1 otherwise; an
					// unpressed one gives 0.
					return ((HardwareJoystickMap.Platform_Custom.Axis)axis).buttonAxisContribution == Pole.Positive ? 1f : -1f;
				}

			} else if(element.sourceType == CustomSourceTypeHat) {
				// Hat sources read the flat hardwareHatValues and filter the same way
				// GetOsxAxisValue does: index below 4, then the range filter, then inversion.
				int hatIndex = axis.sourceHat;

				if(hatIndex < 0 || hatIndex >= this.hardwareHatCount) return 0f;
				if(hatIndex >= 4) return 0f;

				int hatValue = this.hardwareHatValues[hatIndex];

				if(hatValue < 0) return 0f;

				float value = this.GetHatAxisValue(hatValue, axis.sourceHatDirection == AxisDirection.Horizontal ? AxisDirection.Horizontal : AxisDirection.Vertical);

				if(axis.sourceHatRange == AxisRange.Positive) {
					if(value < 0f) return 0f;
				} else if(axis.sourceHatRange != AxisRange.Full) {
					if(value > 0f) return 0f;
				}

				if(((HardwareJoystickMap.Platform_Custom.Axis)axis).invert) {
					value *= -1f;
				}

				return value;
			}

			return 0f;
		}

		private float GetInternalAxisValue(int axisIndex) {

			if(axisIndex < 0 || axisIndex >= this.hardwareAxisCount) return 0f;

			return this.hardwareAxisValues[axisIndex];
		}

		private bool GetInternalButtonValue(HardwareJoystickMap.Platform_InternalDriver_Base.Button button) {

			var element = (HardwareJoystickMap.Platform_Custom.Element)button;

			if(element.sourceType == CustomSourceTypeButton) {
				int buttonIndex = element.sourceButton;

				if(buttonIndex < 0 || buttonIndex >= this.hardwareButtonCount) return false;

				if(buttonIndex < 256) {
					return this.hardwareButtons[buttonIndex].IsPressed;
				}

			} else if(element.sourceType == CustomSourceTypeAxis) {
				int axisIndex = element.sourceAxis;

				if(axisIndex < 0 || axisIndex >= this.hardwareAxisCount) return false;

				if(axisIndex < 56) {
					float value = this.GetInternalAxisValue(axisIndex);
					// An axis source presses the button only beyond the dead zone and on the side
					// of the configured pole. A value at or within the dead zone never presses it.
					if(Rewired.Utils.MathTools.Abs(value) <= element.axisDeadZone) return false;

					if(((HardwareJoystickMap.Platform_Custom.Button)button).sourceAxisPole == Pole.Positive) {
						if(value < 0f) {
							return false;
						}
					} else {
						if(value > 0f) {
							return false;
						}
					}

					return true;
				}

			} else if(element.sourceType == CustomSourceTypeHat) {

				int hatIndex = button.sourceHat;

				if(hatIndex < 0 || hatIndex >= this.hardwareHatCount) return false;
				if(hatIndex >= 4) return false;

				int hatValue = this.hardwareHatValues[hatIndex];

				// A direction outside the eight listed gives false.
				switch(button.sourceHatDirection) {
					case HatDirection.Up:
						return this.IsHatDirectionPressed(hatValue, 0, button.sourceHatType);

					case HatDirection.UpRight:
						return this.IsHatDirectionPressed(hatValue, 1, button.sourceHatType);

					case HatDirection.Right:
						return this.IsHatDirectionPressed(hatValue, 2, button.sourceHatType);

					case HatDirection.DownRight:
						return this.IsHatDirectionPressed(hatValue, 3, button.sourceHatType);

					case HatDirection.Down:
						return this.IsHatDirectionPressed(hatValue, 4, button.sourceHatType);

					case HatDirection.DownLeft:
						return this.IsHatDirectionPressed(hatValue, 5, button.sourceHatType);

					case HatDirection.Left:
						return this.IsHatDirectionPressed(hatValue, 6, button.sourceHatType);

					case HatDirection.UpLeft:
						return this.IsHatDirectionPressed(hatValue, 7, button.sourceHatType);
				}
			}

			return false;
		}

		private bool IsHatDirectionPressed(int hatValue, int direction, HatType hatType) {

			if(hatValue < 0) return false; // hat not pressed

			// The same test as GetHatButtonValue, returning a bool and without the
			// unknown-controller step.
			int center = 4500 * direction;
			int wrapLimit;
			int range;

			if(hatType == HatType.EightWay) {
				if(hatValue != center) return false; // only the exact position counts

				wrapLimit = 31500;
				range = 4500;
			} else {
				wrapLimit = 27000;
				range = 9000;
			}

			if(direction == 0 && hatValue > wrapLimit) {
				hatValue = hatValue - 36000; // shift below zero
			}

			return hatValue < center + range && hatValue > center - range;
		}

		#endregion


		#region IDisposable

		~JoystickDevice() {
			this.Dispose(false);
		}

		public void Dispose() {
			this.Dispose(true);

			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) {

			// Disposal by either path only sets isDisposed, which makes IsAvailable false.
			if(this.isDisposed) return;

			this.isDisposed = true;
		}

		#endregion

		#region Comparisons

		public static int CompareByInputManagerId(JoystickDevice a, JoystickDevice b) {

			// Used for the final sort in AssignIds. Unassigned joysticks at -1 sort first.
			if(a.inputManagerIdValue < b.inputManagerIdValue) {
				return -1;
			}

			if(a.inputManagerIdValue > b.inputManagerIdValue) {
				return 1;
			}

			return 0;
		}

		public static int CompareByHardwareIndex(JoystickDevice a, JoystickDevice b) {

			if(a.hardwareIndex < b.hardwareIndex) {
				return -1;
			}

			if(a.hardwareIndex > b.hardwareIndex) {
				return 1;
			}

			return 0;
		}

		#endregion

		private static bool HasChanged(float oldValue, float newValue) {
			const float ChangeThreshold = 0.01f;

			// Changes smaller than 0.01 do not wake the system. Example: 0.500 to 0.505 does not,
			// while 0.50 to 0.52 does.
			return Rewired.Utils.MathTools.Abs(newValue - oldValue) >= ChangeThreshold;
		}

		public class StickState {

			/// <summary>
			/// Raw values of one Hid stick, written by SetElementValue and CalibrateAxes and read
			/// by the OSX mapping.
			/// </summary>
			public readonly bool hasXAxis;
			public readonly bool hasYAxis;
			public readonly int otherAxisCount;
			public readonly int hatCount;
			public TimedAxisValue xAxisValue;
			public TimedAxisValue yAxisValue;
			public readonly TimedAxisValue[] additionalAxisValues;
			public readonly TimedHatValue[] hatValues;

			/// <summary>
			/// The stick's X and Y axes, the number of its other axes and the number of its hats set
			/// what is held here. Hats start at -1 (not pressed).
			/// The arrays stay null when their count is 0.
			/// </summary>
			public StickState(HidElementCollection stick) {

				this.hasXAxis = stick.XAxis != null;
				this.hasYAxis = stick.YAxis != null;
				this.otherAxisCount = stick.OtherAxisCount;
				this.hatCount = stick.HatCount;

				if(this.otherAxisCount > 0) this.additionalAxisValues = new TimedAxisValue[this.otherAxisCount];

				if(this.hatCount > 0) {
					this.hatValues = new TimedHatValue[this.hatCount];

					int i;

					for(i = 0; i < this.hatCount; i++) {
						this.hatValues[i].Value = -1;
					}
				}

			}

			public void SetAxisValue(int index, int value, double timestamp) {
				// Out-of-range indices throw. With no other axes the array is null, and every
				// index is out of range.
				if(index < 0 || index >= this.otherAxisCount) throw new ArgumentOutOfRangeException("index");

				this.additionalAxisValues[index].Value = value;
				this.additionalAxisValues[index].Timestamp = timestamp;
			}

			public void SetHatValue(int index, int value, double timestamp) {
				if(index < 0 || index >= this.hatCount) throw new ArgumentOutOfRangeException("index");

				this.hatValues[index].Value = value;
				this.hatValues[index].Timestamp = timestamp;
			}

			// Used internally

			public void CopyStateFrom(StickState other) {
				// Copies X and Y, and, up to the shorter length, extra axes and hats. Arrays that
				// are null on either side are skipped.
				if(other == null) return;

				int i, j;

				this.yAxisValue = other.yAxisValue;

				if(this.additionalAxisValues != null && other.additionalAxisValues != null) {
					for(i = 0; i < Rewired.Utils.MathTools.Min(this.additionalAxisValues.Length, other.additionalAxisValues.Length); i++) {
						this.additionalAxisValues[i] = other.additionalAxisValues[i];
					}
				}

				if(this.hatValues != null && other.hatValues != null) {
					for(j = 0; j < Rewired.Utils.MathTools.Min(this.hatValues.Length, other.hatValues.Length); j++) {
						this.hatValues[j] = other.hatValues[j];
					}
				}

				this.xAxisValue = other.xAxisValue;
			}
		}

		public class ButtonState {

			/// <summary>
			/// Pressure-sensitive buttons report AnalogValue; the others report the current loop
			/// entry's state as 1 or 0.
			/// </summary>
			public readonly bool IsPressureSensitive;

			private int rawValue;
			public float AnalogValue;
			private ButtonLoopSet loopSet;

			public int RawValue {
				get { return this.rawValue; }
			}

			public float Value {

				get {
					if(this.IsPressureSensitive) {
						return this.AnalogValue;
					} else {
						return this.loopSet.Current.effectiveValue[0] ? 1f : 0f;
					}
				}

			}

			public bool IsPressed {
				get { return this.loopSet.Current.effectiveValue[0]; }
			}

			public ButtonState(bool isPressureSensitive) {
				this.IsPressureSensitive = isPressureSensitive;
				// The loop set is built from the update loop in the user configuration.
				this.loopSet = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, 1);
			}

			public void SetValue(int value, double timestamp, bool useTimestamp) {

				this.rawValue = value; // store raw value

				bool pressed;

				if(this.IsPressureSensitive) {
					if(value > 0) {
						// Example: 32768 gives 0.5, and anything at or above 65536 gives 1. Values
						// of 0 or less release the button.
						this.AnalogValue = Rewired.Utils.MathTools.Clamp(value / 65536f, 0f, 1f);
						pressed = true;
					} else {
						this.AnalogValue = 0f;
						pressed = false;
					}

				} else {
					pressed = value > 0;
					this.AnalogValue = pressed ? 1f : 0f;
				}

				// Queued events pass their timestamp to the loop set; native polling writes the
				// current entry directly.
				if(useTimestamp) {
					this.loopSet.SetValue(0, pressed, timestamp);
				} else {
					this.loopSet.Current.SetValue(0, pressed);
				}
			}

			public void CopyStateFrom(ButtonState other) {
				if(other == null) return;

				// Takes over the other's loop set along with its values.
				this.rawValue = other.rawValue;
				this.AnalogValue = other.AnalogValue;
				this.loopSet = other.loopSet;
			}

			public void SetUpdateLoop(UpdateLoopType updateLoop) {
				this.loopSet.SetUpdateLoop(updateLoop);
			}

			public void ClearWasTrueThisFrame() {
				this.loopSet.Current.ClearWasTrueThisFrame();
			}

			public void ClearButtonsWasTrueThisFrame() {
				int i;

				for(i = 0; i < this.loopSet.Count; i++) {
					this.loopSet[i].ClearWasTrueThisFrame();
				}
			}
		}

		public class SimpleButtonState {

			/// <summary>
			/// Set on each update by UpdateButtons and read by FillData.
			/// </summary>
			public float Value;
			public readonly bool IsPressureSensitive;

			public SimpleButtonState(bool isPressureSensitive) {
				this.IsPressureSensitive = isPressureSensitive;

			}

			public void CopyStateFrom(SimpleButtonState other) {
				if(other == null) return;

				this.Value = other.Value;
			}
		}

		public struct TimedAxisValue {

			/// <summary>
			/// A raw axis value in the units NormalizeAxis divides by 65536, with the time it
			/// arrived.
			/// </summary>
			public int Value;
			public double Timestamp;

			public TimedAxisValue(int value, double timestamp) {
				this.Value = value;
				this.Timestamp = timestamp;
			}
		}

		public struct TimedHatValue {
			/// <summary>
			/// A negative Value means the hat is not pressed.
			/// </summary>
			public int Value;
			public double Timestamp;

			public TimedHatValue(int value, double timestamp) {
				this.Value = value;
				this.Timestamp = timestamp;
			}
		}
	}

	private class JoystickRegistry {

		/// <summary>
		/// Records outlive rebuilds and disconnects, so a device that comes back can get its
		/// earlier ids.
		/// </summary>
		public List<JoystickRecord> records;

		public JoystickRegistry() {
			this.records = new List<JoystickRecord>();
		}

		public void RegisterJoystick(JoystickDevice joystick) {
			// Looks for a record that shares the joystick's rewiredId. The first one found is
			// overwritten with the joystick's ids and hardware details; if none is found, a new
			// record is added.
			if(joystick == null) return;

			int count, i;

			count = this.records.Count;

			for(i = 0; i < count; i++) {
				JoystickRecord record = this.records[i];

				if(!record.IsMatch(joystick, MatchMode.Strict, true)) continue;

				record.rewiredId = joystick.rewiredId;
				record.inputManagerId = joystick.inputManagerId;
				record.stickCount = joystick.stickCount;
				record.hardwareAxisCount = joystick.hardwareAxisCount;
				record.hardwareButtonCount = joystick.hardwareButtonCount;
				record.hardwareHatCount = joystick.hardwareHatCount;
				record.productName = joystick.rawJoystick.ProductName;
				record.manufacturer = joystick.rawJoystick.Manufacturer;
				record.serialNumber = joystick.rawJoystick.SerialNumber;
				record.vendorId = joystick.rawJoystick.VendorId;
				record.productId = joystick.rawJoystick.ProductId;
				record.hardwareVersion = joystick.rawJoystick.Version;
				record.secondaryId = joystick.rawJoystick.SecondaryId;
				record.logicalDeviceIndex = joystick.rawJoystick.LogicalDeviceIndex;
				// Other records with the same rewiredId are removed, so one record per rewiredId
				// remains.
				this.RemoveDuplicateRecords(joystick.rewiredId, i);
				return;
			}

			this.AddRecord(joystick);
		}

		public void AddRecord(JoystickDevice joystick) {

			var list = this.records;

			var record = new JoystickRecord();
			record.rewiredId = joystick.rewiredId;
			record.inputManagerId = joystick.inputManagerId;
			record.stickCount = joystick.stickCount;
			record.hardwareAxisCount = joystick.hardwareAxisCount;
			record.hardwareButtonCount = joystick.hardwareButtonCount;
			record.hardwareHatCount = joystick.hardwareHatCount;
			record.productName = joystick.rawJoystick.ProductName;
			record.manufacturer = joystick.rawJoystick.Manufacturer;
			record.serialNumber = joystick.rawJoystick.SerialNumber;
			record.vendorId = joystick.rawJoystick.VendorId;
			record.productId = joystick.rawJoystick.ProductId;
			record.hardwareVersion = joystick.rawJoystick.Version;
			record.secondaryId = joystick.rawJoystick.SecondaryId;
			record.logicalDeviceIndex = joystick.rawJoystick.LogicalDeviceIndex;
			list.Add(record);
			// The new record is last in the list, so its index is Count - 1.
			this.RemoveDuplicateRecords(joystick.rewiredId, this.records.Count - 1);
		}

		public bool HasMatchingRecord(JoystickDevice joystick, MatchMode mode) {

			int count, i;

			count = this.records.Count;

			for(i = 0; i < count; i++) {
				// Uses the same matching as FindRecord but returns only whether a record exists.
				if(this.records[i].IsMatch(joystick, mode, false)) return true;
			}

			return false;
		}

		public JoystickRecord FindRecord(JoystickDevice joystick, MatchMode mode) {

			int count, i;

			count = this.records.Count;

			for(i = 0; i < count; i++) {
				if(this.records[i].IsMatch(joystick, mode, false)) return this.records[i];
			}

			return null;
		}

		private void RemoveDuplicateRecords(int rewiredId, int keepIndex) {

			// Walks from the end so RemoveAt never shifts an index not yet checked. keepIndex
			// stays valid, because only entries above it have been removed by the time it is
			// reached.
			int i = this.records.Count - 1;

			while(i >= 0) {

				// Remove other records assigned to this ID number
				if(i != keepIndex && this.records[i].rewiredId == rewiredId) {
					this.records.RemoveAt(i);
				}

				i--;
			}

		}

		public class JoystickRecord {

			public int rewiredId;
			public int inputManagerId;
			public int stickCount;
			public int hardwareAxisCount;
			public int hardwareButtonCount;
			public int hardwareHatCount;
			public String productName;
			public String manufacturer;
			public String serialNumber;
			public int vendorId;
			public int productId;
			public long hardwareVersion;
			public long secondaryId;
			public int logicalDeviceIndex;

			/// <summary>
			/// A shared rewiredId always matches. Otherwise the counts and the logical device index must
			/// match in both modes, and only Strict also compares the serial number. An unknown mode throws.
			/// </summary>
			public bool IsMatch(JoystickDevice joystick, MatchMode mode, bool idOnly) {
				
				if(joystick.rewiredId == this.rewiredId) return true;

				if(idOnly) return false;

				if(this.stickCount != joystick.stickCount) return false;

				if(this.hardwareButtonCount != joystick.hardwareButtonCount) return false;
				if(this.hardwareAxisCount != joystick.hardwareAxisCount) return false;
				if(this.hardwareHatCount != joystick.hardwareHatCount) return false;
				if(this.logicalDeviceIndex != joystick.rawJoystick.LogicalDeviceIndex) return false;

				if(mode == MatchMode.Strict) {
					if(this.vendorId != joystick.rawJoystick.VendorId) return false;
					if(this.productId != joystick.rawJoystick.ProductId) return false;
					if(this.hardwareVersion != joystick.rawJoystick.Version) return false;
					if(this.serialNumber != joystick.rawJoystick.SerialNumber) return false;
					if(this.productName != joystick.rawJoystick.ProductName) return false;
					if(this.manufacturer != joystick.rawJoystick.Manufacturer) return false;

					return true;
				}

				if(mode == MatchMode.Relaxed) { // serial number is not compared
					if(this.vendorId != joystick.rawJoystick.VendorId) return false;
					if(this.productId != joystick.rawJoystick.ProductId) return false;
					if(this.hardwareVersion != joystick.rawJoystick.Version) return false;
					if(this.productName != joystick.rawJoystick.ProductName) return false;
					if(this.manufacturer != joystick.rawJoystick.Manufacturer) return false;

					return true;
				}

				throw new NotImplementedException();
			}
		}
		public enum MatchMode : int {
			Strict = 0,
			Relaxed = 1,
		}
	}

	private class PendingJoystickEvent {

		/// <summary>
		/// Instances come from a static pool of 24 and are handed back with Release once the
		/// manager has applied or discarded them.
		/// </summary>
		private const int PoolSize = 24;

		private static ObjectPool<PendingJoystickEvent> pool;
		private static Func<PendingJoystickEvent> factory;

		public JoystickElement joystick;
		public int ElementType;
		public int StickIndex;
		public int ElementIndex;
		public int Value;
		public double Timestamp;

		static PendingJoystickEvent() {
			int size = PendingJoystickEvent.PoolSize;

			if(PendingJoystickEvent.factory == null) PendingJoystickEvent.factory = new Func<PendingJoystickEvent>(PendingJoystickEvent.Create);

			PendingJoystickEvent.pool = new ObjectPool<PendingJoystickEvent>(size, PendingJoystickEvent.factory, null);
		}

		private PendingJoystickEvent() {
		}

		public static PendingJoystickEvent Acquire(JoystickElement element, int elementType, int stickIndex, int elementIndex, int value, double timestamp) {

			// Every field is overwritten, so values from an earlier use of a pooled instance never
			// carry over.
			PendingJoystickEvent pendingEvent = PendingJoystickEvent.pool.Get();

			pendingEvent.joystick = element;
			pendingEvent.ElementType = elementType;
			pendingEvent.StickIndex = stickIndex;
			pendingEvent.ElementIndex = elementIndex;
			pendingEvent.Value = value;
			pendingEvent.Timestamp = timestamp;

			return pendingEvent;
		}

		public static void Release(PendingJoystickEvent pendingEvent) {

			// A null event is ignored.
			if(pendingEvent == null) return;

			PendingJoystickEvent.pool.Return(pendingEvent);
		}

		private static PendingJoystickEvent Create() {
			return new PendingJoystickEvent();
		}

	}

	/// <summary>
	/// Cast from the int element type that arrives in OnElementChanged, so this numbering must match
	/// what the monitor sends.
	/// </summary>
	private enum ElementType : int {
		XAxis = 0,
		YAxis = 1,
		OtherAxis = 2,
		Hat = 3,
		Button = 4,
	}
}

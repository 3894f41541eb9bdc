/*
 * Drives ProcessUnitBank and ProcessUnit through RecordingUnit: the ids and PUIDs the bank gives,
 * unit states across bank updates, what ReceiveMessage refuses and that it queues a copy, how
 * ProcMessage results reorder or drop queued messages, and how library messages become events.
 * Most tests step units with UpdateReal; the first uses bank.Update.
 */
using System.Linq;
using System.Reflection;
using zalvano;
using Xunit;
using MSGPROC_RET_CODE = zalvano.ProcessUnit.MSGPROC_RET_CODE;

public class ProcessUnitTests
{
	/// <summary>
	/// xUnit makes a new instance per Fact, so each test's bank counts ids from (1 &lt;&lt; 20) | 1
	/// again.
	/// </summary>
	readonly ProcessUnitBank bank = new ProcessUnitBank();

	static void Receive(ProcessUnit unit, params uint[] ids)
	{
		foreach (uint id in ids)
			unit.ReceiveMessage(new MessageMeta(0x2001, id, 0, 0));
	}

	static uint[] SeenIds(RecordingUnit unit)
	{
		return unit.Seen.Select(m => m.id).ToArray();
	}

	[Fact]
	public void BankGivesIdsRunsReadyUnitsAndRemovesFinishedOnes()
	{
		ulong first = bank.CreateProcessUnit(new ProcessUnitFactoryDefault(), false, 1, 2, 3, 4);
		ulong second = bank.CreateProcessUnit(new ProcessUnitFactoryDefault(), false, 0, 0, 0, 0);
		// Bit 20 is set above a running count: 0x100001, then 0x100002.
		Assert.Equal((1UL << 20) | 1, first);
		Assert.Equal((1UL << 20) | 2, second);
		var store = (PUInfoStore)typeof(ProcessUnitBank).GetField("m_storePuInfo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bank);
		Assert.True(store.GetPuIdFromUniqueId(out PUInfoStore.PUID puid, first));
		// Arguments 1, 2, 3, 4 come back as attr and the high, middle and low cat bytes; uiConnId
		// is 1 for this first unit.
		Assert.Equal((1u, (byte)1, (byte)2, (byte)3, (byte)4), (puid.uiConnId, puid.ucAttr, puid.ucCatHigh, puid.ucCatMiddle, puid.ucCatLow));

		// The first Update runs the unit and turns its queues, so a message queued while READY is
		// processed by the second.
		RecordingUnit unit = Factory<RecordingUnit>.Create(bank);
		Receive(unit, 0x304);
		Assert.Equal(ProcessUnit.PU_STATE.PU_STATE_READY, unit.GetState());
		bank.Update();
		Assert.Equal(ProcessUnit.PU_STATE.PU_STATE_RUNNING, unit.GetState());
		bank.Update();
		Assert.Single(unit.Events);

		// The RecordingUnit is the third unit this bank created.
		ulong id = (1UL << 20) | 3;
		unit.Done = true;
		bank.Update();
		Assert.Equal(ProcessUnit.PU_STATE.PU_STATE_FINISHED, unit.GetState());
		// Still found after the Update that finished it; only the next Update removes it.
		Assert.Same(unit, bank.GetProcessUnitFromId(id));
		bank.Update();
		Assert.Null(bank.GetProcessUnitFromId(id));
	}

	[Fact]
	public void ReceiveMessageQueuesACopyAndRefusesWhatItCannotTake()
	{
		RecordingUnit unit = Factory<RecordingUnit>.Create(bank);
		byte[] data = { 1, 2 };
		MessageMeta meta = new MessageMeta(0x2001, 0x304, 0, 0);
		meta.SetData(2, data);
		Assert.Equal(MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_SUCCEEDED, unit.ReceiveMessage(meta));
		// Changing the caller's buffer after ReceiveMessage does not reach the queued message, as
		// the param check below shows.
		meta.data()[0] = 9;
		unit.UpdateReal();
		unit.UpdateReal();
		Assert.Equal(new byte[] { 1, 2 }, unit.Events[0].param);

		Assert.Equal(MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_NOT_PROCESSED, unit.ReceiveMessage(null));
		// A unit built directly, not through a bank, also refuses.
		Assert.Equal(MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_NOT_PROCESSED, new RecordingUnit().ReceiveMessage(meta));
		unit.Done = true;
		unit.Run();
		unit.Update();
		Assert.Equal(MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_NOT_PROCESSED, unit.ReceiveMessage(meta));
	}

	// Queues the messages and turns the queues, so each later UpdateReal is one pass over them.
	RecordingUnit UnitWith(params uint[] ids)
	{
		RecordingUnit unit = Factory<RecordingUnit>.Create(bank);
		Receive(unit, ids);
		unit.UpdateReal();
		return unit;
	}

	[Fact]
	public void ProcMessageResultsSteerTheQueue()
	{
		// STACK_DELAY moves the message to the back; a pass stops once all left are deferred.
		RecordingUnit delayed = UnitWith(1, 2, 3);
		// Pass one sees 1, moves 2 behind 3, sees 3, then stops at 2, already deferred; pass two
		// sees 2 once more, so Seen is 1, 2, 3, 2.
		delayed.Answer = m => m.id == 2 ? MSGPROC_RET_CODE.MSGPROC_STACK_DELAY : MSGPROC_RET_CODE.MSGPROC_OK;
		delayed.UpdateReal();
		delayed.UpdateReal();
		Assert.Equal(new uint[] { 1, 2, 3, 2 }, SeenIds(delayed));

		// ABORT keeps the message at the head for the next pass.
		RecordingUnit aborted = UnitWith(1, 2);
		// ProcMessage adds to Seen before asking, so only the first call sees Count 1 and aborts.
		aborted.Answer = m => aborted.Seen.Count == 1 ? MSGPROC_RET_CODE.MSGPROC_ABORT : MSGPROC_RET_CODE.MSGPROC_OK;
		aborted.UpdateReal();
		Assert.Equal(new uint[] { 1 }, SeenIds(aborted));
		aborted.UpdateReal();
		Assert.Equal(new uint[] { 1, 1, 2 }, SeenIds(aborted));

		// ABORT_DROP drops the message and ends the pass.
		RecordingUnit dropped = UnitWith(1, 2);
		dropped.Answer = m => m.id == 1 ? MSGPROC_RET_CODE.MSGPROC_ABORT_DROP : MSGPROC_RET_CODE.MSGPROC_OK;
		dropped.UpdateReal();
		Assert.Equal(new uint[] { 1 }, SeenIds(dropped));
		dropped.UpdateReal();
		Assert.Equal(new uint[] { 1, 2 }, SeenIds(dropped));
	}

	[Fact]
	public void LibraryMessagesBecomeEventsAndUnknownTypesAreDropped()
	{
		RecordingUnit unit = Factory<RecordingUnit>.Create(bank);
		MessageMeta disconnected = new MessageMeta(0x2000, 0x304, 0, 0);
		disconnected.SetData(1, new byte[] { 7 });
		MessageMeta dereg = new MessageMeta(0x2003, (uint)PACKET_TYPE_LIB.PKTTYPE_PNW_NOTIFY_DEREG_GPU, 0, 0);
		dereg.SetData(1, new byte[] { 8 });
		// Type 0x1234 is not in MSGMETA_TYPE_LIB, so it reaches ProcMessage and is counted in Seen
		// but yields no event.
		unit.ReceiveMessage(new MessageMeta(0x1234, 0x304, 0, 0));
		unit.ReceiveMessage(disconnected);
		unit.ReceiveMessage(dereg);
		unit.UpdateReal();
		unit.UpdateReal();
		unit.UpdateReal();

		Assert.Equal(3, unit.Seen.Count);
		Assert.Equal(new[] { (uint)ProcessUnit.PU_EVENT.PU_EVENT_NOTIFY_DISCONNECTED_SOCKET, (uint)ProcessUnit.PU_EVENT.PU_EVENT_NOTIFY_DEREG_GPU },
			unit.Events.Select(e => e.type));
		Assert.Equal(new byte[] { 7 }, unit.Events[0].param);
		Assert.Equal(new byte[] { 8 }, unit.Events[1].param);
		Assert.Same(unit, unit.Events[1].sender);
	}
}

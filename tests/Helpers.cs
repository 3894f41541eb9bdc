using System;
using System.Collections.Generic;
using zalvano;

// A test's own process unit, standing for the library's caller: it records what reaches
// ProcMessage and ProcEvent, and can answer ProcMessage with a chosen result.
public class RecordingUnit : ProcessUnit
{
	public readonly List<MessageMeta> Seen = new List<MessageMeta>();
	public readonly List<EVENT> Events = new List<EVENT>();
	public Func<MessageMeta, MSGPROC_RET_CODE> Answer;
	public bool Done;

	protected override int ProcUpdate()
	{
		return Done ? 1 : base.ProcUpdate();
	}

	protected override MSGPROC_RET_CODE ProcMessage(MessageMeta i_pMeta)
	{
		Seen.Add(i_pMeta);
		return Answer != null ? Answer(i_pMeta) : base.ProcMessage(i_pMeta);
	}

	protected override void ProcEvent(EVENT i_pEvent)
	{
		Events.Add(i_pEvent);
	}
}

public class Factory<T> : ProcessUnitFactory where T : ProcessUnit, new()
{
	public override ProcessUnit CreateProcessUnit()
	{
		return new T();
	}

	public static T Create(ProcessUnitBank bank)
	{
		return (T)bank.GetProcessUnitFromId(bank.CreateProcessUnit(new Factory<T>(), false, 0, 0, 0, 0));
	}
}

/*
 * Owns the live process units: CreateProcessUnit builds one through a factory, initialises it,
 * gives it a new unique id, records its PUID in a PUInfoStore and makes it READY. Update drives
 * each unit once per call, starting READY ones, then finalises and drops units found FINISHED
 * during the pass. The public methods take Utility's cancelable lock on m_ProcessUnitMutex before
 * touching the instance table.
 */
using System;
using System.Collections;

namespace zalvano{
public class ProcessUnitBank{

    //==========
    // 定義
    //==========
    private PUInfoStore m_storePuInfo;
    /// <summary>
    /// Maps each unique id to its ProcessUnit; the same id keys the unit's PUID in m_storePuInfo.
    /// </summary>
    private Hashtable m_mapProcessUnitInstanceList;
    /// <summary>
    /// Set to 1 and not changed in this class, so every generated id has the value 1 above its low
    /// 20 bits.
    /// </summary>
    private UInt64 m_uiConnectionId;
    private UInt64 m_uiProcessUnitIdCounter;
    private int m_ProcessUnitMutex;
    
    public ProcessUnitBank(){
        m_uiConnectionId            = 1;
        m_uiProcessUnitIdCounter    = 0;
        m_storePuInfo               = new PUInfoStore();
        m_mapProcessUnitInstanceList= new Hashtable();
        m_ProcessUnitMutex          = 0;
    }

    /*
    ファクトリーでProcessUnitを生成し、Initialize、ID割り当て、Readyを行う。
    Ret-[UINT64] 割り当てたID（失敗時は0）
    */
    public ulong CreateProcessUnit(ProcessUnitFactory factory, bool i_bThread,
    	     byte i_ucAttr, byte i_ucCatHigh, byte i_ucCatMiddle, byte i_ucCatLow){
        
        ProcessUnit pNewProcessUnit = null;
        UInt64 uiId = 0;    //uniqueId
        //=============


        Utility.THREAD_SAFE_CANCELABLE_LOCK(m_ProcessUnitMutex);

        pNewProcessUnit = factory.CreateProcessUnit();

        // Any failed step returns 0: a null unit from the factory, an Initialize result other than
        // OK, or an id of 0; a unit whose Initialize fails is never registered.
        if(pNewProcessUnit != null){
            if(pNewProcessUnit.Initialize(i_bThread) == ProcessUnit.PU_RET_CODE.OK){
                uiId = AddProcessUnitReal(pNewProcessUnit, (uint)m_uiConnectionId, 
                                          i_ucCatHigh, i_ucCatMiddle, i_ucCatLow, i_ucAttr);
                if(uiId != 0){
                    // Both ids are set before Ready, so the unit is READY and the next Update call
                    // will Run it.
                    pNewProcessUnit.Id = uiId;
                    pNewProcessUnit.GId = uiId;
                    pNewProcessUnit.Ready();
                }
            }
        }
        Utility.THREAD_SAFE_CANCELABLE_UNLOCK();

        if(pNewProcessUnit != null && uiId == 0)  pNewProcessUnit = null;
        return uiId;
    }
    
    public ProcessUnit GetProcessUnitFromId(ulong i_uiId){
        ProcessUnit pRet = null;

        Utility.THREAD_SAFE_CANCELABLE_LOCK(m_ProcessUnitMutex);
        pRet = GetProcessUnitFromIdReal(i_uiId);
        Utility.THREAD_SAFE_CANCELABLE_UNLOCK();

        return pRet;
    }

    public void Update(){
        Utility.THREAD_SAFE_CANCELABLE_LOCK(m_ProcessUnitMutex);

        //Updateの中でProcessUnitがFinishedになったらそのIDを、最後に纒めてProcessUnitを殺す
        System.Collections.Generic.List<ulong> processUnitIdToBeDestroyed = new System.Collections.Generic.List<ulong>();

        //HashTableのValueはobject型なので、要キャスト。
        ProcessUnit pu= null;

        
        // Hashtable order, not creation order. A unit that finishes during its own Update here is
        // only collected on the following call.
        foreach(DictionaryEntry entry in m_mapProcessUnitInstanceList){
            pu = (ProcessUnit)entry.Value;

            switch(pu.GetState()){
                case ProcessUnit.PU_STATE.PU_STATE_READY:
                    pu.Run();
                    pu.Update();
                    break;

                case ProcessUnit.PU_STATE.PU_STATE_RUNNING:
                    pu.Update();
                    break;

                case ProcessUnit.PU_STATE.PU_STATE_FINISHED:
                    processUnitIdToBeDestroyed.Add(pu.Id);
                    break;

                case ProcessUnit.PU_STATE.PU_STATE_INVALID:
                    break;
                 
            }
        }

        //ループ終了後、FinishedになったProcessUnitを破棄する
        foreach(ulong Id in processUnitIdToBeDestroyed){
            // Destruction waits until after the loop, because removing from a Hashtable while
            // enumerating it makes the enumerator throw InvalidOperationException.
            GetProcessUnitFromId(Id).Finaling();
            RemoveProcessUnitReal(Id);
        }

        Utility.THREAD_SAFE_CANCELABLE_UNLOCK();
    }
    
    //used by createProcessUnit
    protected ulong AddProcessUnitReal(ProcessUnit i_pProcessUnit,uint conID,
                                      byte i_ucCatHigh, byte i_ucCatMiddle, byte i_ucCatLow, byte i_ucAttr){


        ulong uiId = GenerateProcessUnitUniqueIdReal();

        if(uiId > 0){
            // A null unit still gets an id and a PUID record, but no instance entry.
            if(i_pProcessUnit!=null)    m_mapProcessUnitInstanceList.Add(uiId ,i_pProcessUnit);

            //PUの情報を管理するテーブルへuiIdをキーとして格納する
            PUInfoStore.PUID newPuUid;
            newPuUid.uiUniqueId  = uiId;
            newPuUid.uiConnId    = conID;    //m_uiConnectionId
            newPuUid.ucAttr      = i_ucAttr;
            newPuUid.ucCatHigh   = i_ucCatHigh;
            newPuUid.ucCatMiddle = i_ucCatMiddle;
            newPuUid.ucCatLow    = i_ucCatLow;
            m_storePuInfo.Add(ref newPuUid);
        }
        return uiId;
    }

    //used by createProcessUnit
    protected ulong GenerateProcessUnitUniqueIdReal(){
        // The connection id goes above bit 19 and the incremented counter into the low 20 bits.
        // With connection 1 the first id is 0x100001, then 0x100002; when the counter reaches
        // 0x100000 its low bits are 0, giving 0x100000, and ids start over from there.
        ulong ret = ProcessUnitManager.INVALID_PUUID;

        // idは1048575（FFFFF）に達するとオーバーフローし、idがゼロに戻る。
        ret = (m_uiConnectionId & 0x7fffffff) << 20| ((++m_uiProcessUnitIdCounter) & 0x000fffff);
        return ret;
    }

    protected ProcessUnit GetProcessUnitFromIdReal(ulong i_uiId){
        ProcessUnit pRet = null;
        if(m_mapProcessUnitInstanceList.ContainsKey(i_uiId)) 
            pRet = (ProcessUnit)m_mapProcessUnitInstanceList[i_uiId];
        return pRet;
    }

    public void RemoveProcessUnitReal(ulong i_uiId){
        // Removes only the instance entry; the PUID record added to m_storePuInfo at creation
        // stays in place.
        if(m_mapProcessUnitInstanceList.ContainsKey(i_uiId))
            m_mapProcessUnitInstanceList.Remove(i_uiId);
    }
};
}

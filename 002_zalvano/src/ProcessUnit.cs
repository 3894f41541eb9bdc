/*
 * Runs a process unit as a state machine INVALID, READY, RUNNING, FINISHED, driven from outside by
 * Initialize, Ready, Run and repeated Update calls. Incoming messages pass through two queues:
 * ReceiveMessage copies each one into the queue not being drained, while UpdateReal drains the
 * other without the mutex and swaps them only at the end under m_MessageMutex. ProcMessage's
 * return code decides whether a message is removed, moved to the back or left at the head; library
 * message kinds become EVENT objects for ProcEvent, which subclasses override. Outgoing messages
 * leave through a registered RelayConnector.
 */
using System;
using System.Collections.Generic;

namespace zalvano{
//プロセスユニット間で受け渡すイベントを表現
public class EVENT{
    public uint     type;       //イベント種別。PROCESSUNITやCONNECTORで固有に定義できる
    public object   sender;     //イベントの送信者のクラスオブジェクト。送信者毎に型が異なるのでobject型を参照する
    public byte[]   param;         //イベントに添付するパラメータ
    public MessageMeta msg;     //添付する生メッセージ

    public EVENT(){
    }
}

//===========================================================================
// ProcessUnitクラス
//
//  システム上で動作する機能単位のクラスです。ネットワーク等の処理のクラスは
//  本クラスを継承して作成するように設計します
//
//  受信したメッセージはキューに格納され、Update()毎に順に処理されます。
//===========================================================================
public class ProcessUnit {

    //=============
    // 定数定義
    //=============
    //------------------
    // 戻り値(関数仮値)
    //------------------
    public enum PU_RET_CODE{
        ERROR               = -1,   // エラー
        OK                  =  0,   // 正常終了 (下位互換用）
    }

    //------------------
    // 処理結果情報
    //------------------
    public enum MSGPROC_RET_CODE{
        MSGPROC_OK              = 0,    // 正常
        MSGPROC_STACK_DELAY     = 1,    // 遅延スタックを行う
        MSGPROC_ABORT           = 2,    // 状態不正、強制終了
        MSGPROC_ABORT_DROP      = 3,    // ドロップにより強制終了
    };

    //---------------
    // ユニット状態
    //---------------
    public enum PU_STATE{
        PU_STATE_INVALID,       // 未登録(全てのPU共通）
        PU_STATE_READY,         // 起動準備完了(全てのPU共通）
        PU_STATE_RUNNING,       // 動作中(LocalPU、Serverのみ)
        PU_STATE_FINISHED,      // 終了。ProcessUnitBankにより破棄される。
    }

    //------------------
    // イベント情報
    //------------------
    public enum PU_EVENT{
        PU_EVENT_INVALID                = 0,    // 
        PU_EVENT_NOTIFY_DEREG_GPU       = 1,    // GPUの終了通知
        PU_EVENT_NOTIFY_DISCONNECTED_SOCKET =2, // Clientが接続を切ったときの通知
        PU_EVENT_ADDITIONAL_BASE        = 0x1000,   // 派生クラスでイベントを追加定義する際のBaseID。
    };

    //==========================
    // データメンバー
    //==========================
    protected bool                      m_bInitialize;
    /// <summary>
    /// When set, ProcUpdate returns 1 so Update finishes the unit, and ReceiveMessage refuses new
    /// messages.
    /// </summary>
    protected bool                      m_bTerminate;
    /// <summary>
    /// When set, Update skips UpdateReal and finishes the unit at once; ReceiveMessage also refuses
    /// messages.
    /// </summary>
    protected bool                      m_bKill;
    protected PU_STATE                  m_State;
    protected ulong                     m_uiId;         // 自身のID
    protected ulong                     m_uiGid;        // 自身のグローバルGPUのID
    protected uint                      m_uiType;       // プロセス種別
    protected Queue<MessageMeta>        m_MessageQueue0;
    protected Queue<MessageMeta>        m_MessageQueue1;
    /// <summary>
    /// 0 means UpdateReal drains m_MessageQueue0 and ReceiveMessage fills m_MessageQueue1, 1 the
    /// reverse; it only ever holds 0 or 1, being set to 0 or flipped with ^= 1.
    /// </summary>
    protected int                       m_iCurrentMsgQueueIdx;
    protected List<RelayConnector>      m_RelayConnector;
    protected int                       m_MessageMutex;
            
    //============
    // コンストラクタ
    //============
    public ProcessUnit(){
        m_uiId                  = 0;
        m_uiGid                 = 0;
        m_bInitialize           = false;
        m_bTerminate            = false;
        m_bKill                 = false;
        m_uiType                = 0;
        m_State                 = PU_STATE.PU_STATE_INVALID;
        m_RelayConnector        = new List<RelayConnector>(1);
        m_MessageQueue0         = new Queue<MessageMeta>();
        m_MessageQueue1         = new Queue<MessageMeta>();
        m_MessageMutex          = 0;
    }

    /*
    //========================
    // 基本処理メソッド
    //
    //  （他のクラスから呼び出せるpublicメソッド）
    //     Initialize() : クラスの変数を初期化する。
    //     Ready()      : 起動準備完了にする。                                       -> Ready状態
    //     Run()        : 動作開始を指示する。                                       -> Run状態
    //     Update()     : 受信メッセージを処理する。
    //========================
    */    
    /** @brief PUレベルでの初期化を行う。
            *  @return 成功時はOK、動作中または終了済みの場合はERROR。
            *  
            *  @param i_bThread 現在未使用
            *  
            *  MessageQueueの初期化を行う。
            */
    public virtual PU_RET_CODE Initialize(bool i_bThread) {
        PU_RET_CODE ret = PU_RET_CODE.OK;

        // Re-initialising an INVALID or READY unit is allowed; if already initialised, Finaling
        // first resets ids, flags and state to INVALID, so Ready and the ids must be set again.
        if(m_State == PU_STATE.PU_STATE_RUNNING || m_State == PU_STATE.PU_STATE_FINISHED)  return PU_RET_CODE.ERROR;
        if(m_bInitialize)   Finaling();

        //キュー初期化
        m_MessageQueue0.Clear();
        m_MessageQueue1.Clear();
        m_iCurrentMsgQueueIdx = 0;
        
        // スレッド初期化はしない

        m_bInitialize = true;
        return ret;
    }

    /** @brief クラスの状態を初期状態に戻すメソッド。
            *   親クラスであろうと、UpDate中では絶対に呼び出し禁止。*/
    public virtual void Finaling(){
        // A READY or RUNNING unit goes through Finish, so overrides of Finish run, but the state
        // is then forced back to INVALID below.
        if(m_State != PU_STATE.PU_STATE_INVALID && m_State != PU_STATE.PU_STATE_FINISHED){
            Finish();
        }

        m_bInitialize   = false;
        m_State         = PU_STATE.PU_STATE_INVALID;
        m_bKill         = false;
        m_bTerminate    = false;
        m_uiType        = 0;
        m_uiId          = 0;
        m_uiGid         = 0;

		//thread safe.
		Utility.THREAD_SAFE_LOCK(m_MessageMutex);

        //キュー初期化
        m_MessageQueue0.Clear();
        m_MessageQueue1.Clear();
        m_iCurrentMsgQueueIdx = 0;
        
		Utility.THREAD_SAFE_UNLOCK(m_MessageMutex);
    }

    protected virtual void Finish(){
        m_State = PU_STATE.PU_STATE_FINISHED;
    }

    protected virtual int ProcUpdate() {
        // Nonzero makes UpdateReal return before any message is handled, and Update then calls
        // Finish.
        if(m_bTerminate)    return 1;

        return 0;
    }

    public virtual void Ready(){
        // Only an initialised INVALID unit becomes READY; any other call has no effect.
        if(m_bInitialize == true && m_State == PU_STATE.PU_STATE_INVALID){
            m_State = PU_STATE.PU_STATE_READY;
        }
    }

    public PU_RET_CODE Run(){
        PU_RET_CODE ret = PU_RET_CODE.ERROR;
        // Only READY moves to RUNNING, so a second Run returns ERROR.
        if(m_State != PU_STATE.PU_STATE_READY)  return PU_RET_CODE.ERROR;
        ret = PU_RET_CODE.OK;

        if(ret == PU_RET_CODE.OK) m_State = PU_STATE.PU_STATE_RUNNING;
        return ret;
    }

    public void Update(){
        // Stays -1 when m_bKill is set, so a killed unit finishes without processing messages.
        int Result = -1; 

        if(m_State != PU_STATE.PU_STATE_RUNNING)    return;

        if(!m_bKill){
            Result = UpdateReal();
        }

        if(Result != 0){
            Finish();
        }
    }

    public int UpdateReal(){
        //nonzeroを返した場合、呼び出し元でFinishedとなる
        int result = 0;

        result = ProcUpdate();
        if(result != 0)     return result;

        Queue<MessageMeta> currentqueue = ( (m_iCurrentMsgQueueIdx == 0) ? (m_MessageQueue0) : (m_MessageQueue1) );

        MessageMeta comMeta     = null;
        MSGPROC_RET_CODE emResult;

        int iSkipCount          = 0;
        bool BreakLoop          = false;
        
        // Stops when the queue is empty or only deferred messages remain, so each message reaches
        // ProcMessage at most once per pass. For example with [A, B], A returning STACK_DELAY
        // gives [B, A] and skip count 1; B returning OK leaves [A], and 1 is not greater than 1,
        // so A waits for a later Update.
        while(currentqueue.Count != 0 && currentqueue.Count > iSkipCount){
            comMeta = currentqueue.Peek();
            emResult = ProcMessage(comMeta);

            switch (emResult){
                case MSGPROC_RET_CODE.MSGPROC_STACK_DELAY:
                {
                    currentqueue.Dequeue();
                    currentqueue.Enqueue(comMeta);
                    iSkipCount++;
                } break;

                case MSGPROC_RET_CODE.MSGPROC_ABORT:
                {
                    // The message stays at the head, so the next Update hands it to ProcMessage
                    // again before anything behind it.
                    BreakLoop=true;
                } break;

                case MSGPROC_RET_CODE.MSGPROC_ABORT_DROP:
                {
                    // Discards the current message and stops, leaving the rest for the next
                    // Update.
                    currentqueue.Dequeue();
                    BreakLoop=true;
                } break;

                case MSGPROC_RET_CODE.MSGPROC_OK:
                default: currentqueue.Dequeue(); break;
            }
            if(BreakLoop == true) break;
        }
        if(result != 0)      return result;

        //_MutexLock(MLNMTX_MESSAGE, true)に相当する処理
        Utility.THREAD_SAFE_LOCK(m_MessageMutex);
        
        //未処理のメッセージがあればcurrent側に戻してもう一回処理いれる
        if(currentqueue.Count != 0 ){ 
            // Leftovers from a deferral or abort keep the index unchanged, and everything received
            // meanwhile is appended behind them, so they are handled first next time and arrival
            // order is kept.
            Queue<MessageMeta> NextReferenceQueue = ( (m_iCurrentMsgQueueIdx ^ 1) == 0 ) ? m_MessageQueue0 : m_MessageQueue1;
            while(NextReferenceQueue.Count > 0){
            currentqueue.Enqueue(NextReferenceQueue.Dequeue());
            }
            NextReferenceQueue.Clear();
        } else{ 
            // With the current queue empty, flipping makes the next Update drain the queue
            // ReceiveMessage has been filling.
            m_iCurrentMsgQueueIdx ^= 1;
        }

        Utility.THREAD_SAFE_UNLOCK(m_MessageMutex);

		return result;
    }

    public MessageMeta.MSGMETA_RET_CODE SendMessageToPu(MessageMeta metaData){
        // RelayConnectorを走査し、宛先になりそうなのが見つからなかったらError
        int connectorIdx = -1;
        for(int i = 0; i< m_RelayConnector.Count; i++){
            // Matches the message's source address sadr against each connector's SendPUUID,
            // skipping null entries; the first match wins. No match, or a Post result other than
            // OK, gives MSGMETA_RET_ERROR.
            if(m_RelayConnector[i] != null && m_RelayConnector[i].SendPUUID == metaData.sadr){
                connectorIdx = i;
                break;
            }
        }
        if(connectorIdx < 0)  return MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_ERROR;

        if((m_RelayConnector[connectorIdx].Post(metaData)) == Connector.CONNECTOR_RET_CODE.OK) return MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_SUCCEEDED;
        return MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_ERROR;
    }

    public MessageMeta.MSGMETA_RET_CODE ReceiveMessage(MessageMeta i_pMeta) {
		// Refused with NOT_PROCESSED unless the unit is READY or RUNNING and neither terminating
		// nor killed; a READY unit queues messages that wait until it runs.
		MessageMeta.MSGMETA_RET_CODE ret = MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_SUCCEEDED;
        //stateが初期化後以外の場合、メッセージを受付ない。
		if ((m_State != PU_STATE.PU_STATE_READY && m_State != PU_STATE.PU_STATE_RUNNING) || m_bTerminate || m_bKill || i_pMeta == null)
			return (MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_NOT_PROCESSED);

            //thread safe
            Utility.THREAD_SAFE_LOCK(m_MessageMutex);
            // The queue opposite m_iCurrentMsgQueueIdx, the one UpdateReal is not draining, so
            // enqueuing never disturbs a loop in progress.
            Queue<MessageMeta> currentqueue = ( (m_iCurrentMsgQueueIdx != 0) ? (m_MessageQueue0) : (m_MessageQueue1) );
            //受付メッセージはdeepcopyしてキューへ格納する
            MessageMeta newmessage          = i_pMeta.Copy();
            // Because the stored message is a deep copy, the caller may reuse its MessageMeta and
            // payload after this returns.
            currentqueue.Enqueue(newmessage);

            Utility.THREAD_SAFE_UNLOCK(m_MessageMutex);

            return ret;
    }
    
    /*
    //========================
    // Message Manage Method
    //
    //  MessageMetaで送受信されたデータを処理するメソッドで，派生クラスで処理を記述する。
    //========================
    */
    protected virtual MSGPROC_RET_CODE ProcMessage(MessageMeta i_pMeta){
        MSGPROC_RET_CODE ret=MSGPROC_RET_CODE.MSGPROC_OK;
        // The four library message types all go to ProcProcessUnitMessage; any other type is only
        // logged and returns MSGPROC_OK, so UpdateReal dequeues it.
        switch( (MSGMETA_TYPE_LIB)i_pMeta.type ){
            case MSGMETA_TYPE_LIB.MSGMETA_TYPE_LIB_PU_BEGIN___:
                ret = ProcProcessUnitMessage(i_pMeta);
                break;

            case MSGMETA_TYPE_LIB.MSGMETA_TYPE_LIB_PU_TOGLOBAL:
                ret = ProcProcessUnitMessage(i_pMeta);
                break;

            case MSGMETA_TYPE_LIB.MSGMETA_TYPE_LIB_SERVER_TOLOCALPU:  //        Message that is informed to LocalPU from Server (only local-pu)
                ret = ProcProcessUnitMessage(i_pMeta);
                break;

            case MSGMETA_TYPE_LIB.MSGMETA_TYPE_LIB_CNCTR_GAME:
                ret = ProcProcessUnitMessage(i_pMeta);
                break;

            default:
		    Utility.DNALOG_DNA_NOTICE_RT("receieve unknown message type (puType=%u, puId=0x%016lx, puGid=0x%016lx, pkttype=0x%08x, from=0x%016lx)",
                                              m_uiType,      Id,           GId,         i_pMeta.type,         i_pMeta.sadr    );
	          break;
        }
        return ret;
    }

 //==========
 // 関数群
 //==========
    public virtual MSGPROC_RET_CODE ProcProcessUnitMessage(MessageMeta i_pMeta){
        MSGPROC_RET_CODE ret=MSGPROC_RET_CODE.MSGPROC_OK;
        EVENT pu_event1,pu_event2;    

        // The message id selects the event here. param is whatever data() returns, in MessageMeta
        // the payload array itself, and msg is the queued message, so ProcEvent sees them without
        // a copy. The result is always MSGPROC_OK.
        PACKET_TYPE_LIB idInLpuOrGpu = (PACKET_TYPE_LIB)i_pMeta.id;
        switch( idInLpuOrGpu ){
        case PACKET_TYPE_LIB.PKTTYPE_PNW_NOTIFY_DEREG_GPU:
            pu_event1 = new EVENT();
            pu_event1.type  = (uint)PU_EVENT.PU_EVENT_NOTIFY_DEREG_GPU;
            pu_event1.sender= this;
            pu_event1.param = i_pMeta.data();
            pu_event1.msg   = i_pMeta;

            ProcEvent(pu_event1);
            break;

        case PACKET_TYPE_LIB.PKTTYPE_CLC_CONDISCONNECTED:
            pu_event2 = new EVENT();
            pu_event2.type  = (uint)PU_EVENT.PU_EVENT_NOTIFY_DISCONNECTED_SOCKET;
            pu_event2.sender= this;
            pu_event2.param = i_pMeta.data();
            pu_event2.msg   = i_pMeta;

            ProcEvent(pu_event2);
            break;

        default:
		    Utility.DNALOG_DNA_NOTICE_RT(
		    i_pMeta.id.ToString() + "  receieve unknown pu_message type (puType=%u, puId=0x%016llx, puGid=0x%016llx, pkttype=0x%08x, from=%s-0x%016llx\n",
		    m_uiType,
		    Id,
		    GId,
		    i_pMeta.id,
		    i_pMeta.type == (uint)MSGMETA_TYPE_LIB.MSGMETA_TYPE_LIB_PU_BEGIN___ ? "lpu" : "gpu",
		    i_pMeta.sadr
		    );
	      break;
        }
        return ret;
    }

    /// <summary>
    /// Empty here, so in a base ProcessUnit both notifications end with the message being dequeued.
    /// </summary>
    protected virtual void ProcEvent(EVENT i_pEvent){
        //基本、Global-processUnitでは何もしない。
    }

    //RelayConnectorを登録する
    public bool SetRelayConnector(RelayConnector rConnector){
        bool Result = false;

        // A connector already in the list, by Equals, is not added again and the call returns
        // false.
        if (m_RelayConnector.Contains(rConnector) == false) {
            m_RelayConnector.Add(rConnector);
            Result = true;
        }
        return Result;
    }

    //引き抜き
    public void UnsetRelayConnector(RelayConnector rCon) {
        if (m_RelayConnector.Contains(rCon)) {
            m_RelayConnector.Remove(rCon);
        }
    }

    /// <summary>
    /// internal, so only code in this assembly, such as ProcessUnitBank after registration, assigns
    /// the ids.
    /// </summary>
    internal UInt64 Id {
        get{return m_uiId;}
        set{m_uiId = value;}
    }
    internal UInt64 GId {
        get{return m_uiGid;}
        set{m_uiGid = value;}
    }
    public PU_STATE GetState() {
        return m_State;
    }


};

}

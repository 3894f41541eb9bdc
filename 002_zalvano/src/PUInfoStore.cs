/*
 * Keeps a table of PUID records keyed by unique id, for registering, removing and looking up
 * process units. Each public method brackets a protected ...Real worker with Utility's read or
 * write lock calls on m_PuIdListRWLock, so the workers expect the caller to hold the lock. PUID is
 * a struct, so the table holds boxed copies and lookups return copies.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace zalvano{
public class PUInfoStore{

    //=============
    //定義
    //=============
    public static uint INVALID_CONNID;
    /// <summary>
    /// Keys are boxed ulong unique ids and values boxed PUID structs; lookups must pass a ulong,
    /// because a boxed int or uint with the same value is a different key.
    /// </summary>
    private Hashtable m_mapSystemExistingPuIdList;
    private int  m_PuIdListRWLock;

    public PUInfoStore(){
        m_mapSystemExistingPuIdList = new Hashtable();
        m_PuIdListRWLock            = 0;
    }

    /*
    //================================
    // 基本処理メソッド
    //    （外部から利用可能なメソッド）
    //    Add(PUID i_PUID)      指定したPUIDが持つ情報をリストに追加する。
    //    Delete(UINT64 uiUID)  指定したUID(PUIDから取得)情報をリストから削除する。
    //    GetPuIdPtrFromUniqueId(PUID pRet,UINT64 uiUniqueId)    指定されたUIDを持つPUID情報を取得
    //
    //===============================
    */
    
    public bool Add(ref PUID i_refPuId){
        // Returns true whether AddReal inserted, replaced an existing record or caught an
        // exception.
        Utility.THREAD_SAFE_RWLOCK_LOCK_WRITE(m_PuIdListRWLock);
        AddReal(ref i_refPuId);
        Utility.THREAD_SAFE_RWLOCK_UNLOCK(m_PuIdListRWLock);

        return true;
    }

    public bool Delete(ulong i_uiUniqueId){
        Utility.THREAD_SAFE_RWLOCK_LOCK_WRITE(m_PuIdListRWLock);
        // Removing an id that is not present does nothing and still returns true.
        m_mapSystemExistingPuIdList.Remove(i_uiUniqueId);
        Utility.THREAD_SAFE_RWLOCK_UNLOCK(m_PuIdListRWLock);
        return true;
    }

    public bool GetPuIdPtrFromUniqueId(out PUID rOut,ulong i_uiUniqueId) {
        bool ret = false;
        PUID retPuId = new PUID();


        Utility.THREAD_SAFE_RWLOCK_LOCK_READ(m_PuIdListRWLock);
        ret = GetPuIdPtrFromUniqueIdReal(ref retPuId, i_uiUniqueId);    
        Utility.THREAD_SAFE_RWLOCK_UNLOCK(m_PuIdListRWLock);

        // When the id is missing, rOut is a default PUID with every field zero and the return is
        // false.
        rOut = retPuId;
        return ret;
        }

    public bool GetPuIdFromUniqueId(out PUID o_refPuId, ulong i_uiUniqueId) {
        bool ret = false;
        PUID tmpPuID = new PUID();

        Utility.THREAD_SAFE_RWLOCK_LOCK_READ(m_PuIdListRWLock);

        //ユニークIDが該当するpuIDを探索
        if(GetPuIdPtrFromUniqueIdReal(ref tmpPuID, i_uiUniqueId) == true){
            o_refPuId.uiUniqueId  = tmpPuID.uiUniqueId;
            o_refPuId.uiConnId    = tmpPuID.uiConnId;
            o_refPuId.ucAttr      = tmpPuID.ucAttr;
            o_refPuId.ucCatHigh   = tmpPuID.ucCatHigh;
            o_refPuId.ucCatMiddle = tmpPuID.ucCatMiddle;
            o_refPuId.ucCatLow    = tmpPuID.ucCatLow;
            ret = true;
        }
        Utility.THREAD_SAFE_RWLOCK_UNLOCK(m_PuIdListRWLock);

        // The out value ends as tmpPuID: the stored record when found, otherwise an all-zero PUID.
        o_refPuId = tmpPuID;
        return ret;
    }

    /*
    //================================
    // ユーザが使用できない設計となっている関数群
    //
    //================================
    */
    // カテゴリ値が負の場合はその階層以下をワイルドカードとして扱う
    protected bool IsFoundByCategory(ref PUID i_pPuId, short i_sCatHigh, short i_sCatMiddle, short i_sCatLow){
        bool retBool = false;
        // A negative value matches at that level and ends the comparison, so lower levels are
        // ignored; non-negative values are compared on their low byte only. For example (3, -1, 7)
        // matches any PUID whose ucCatHigh is 3, and 0x103 compares as 3.
        if(i_sCatHigh < 0)  retBool  = true;
        else{ Byte key = (Byte)(i_sCatHigh & 0xff);
            if(key == i_pPuId.ucCatHigh) {
                if(i_sCatMiddle < 0) retBool = true;
                else { key = (Byte)(i_sCatMiddle & 0xff);
                    if(key == i_pPuId.ucCatMiddle){
                        if(i_sCatLow < 0) retBool = true;
                        else { key = (Byte)(i_sCatLow & 0xff);
                            if(key == i_pPuId.ucCatLow) retBool = true;
                        }
                    }
                }

            }
        }
        return retBool;
    }

    protected bool GetPuIdPtrFromUniqueIdReal(ref PUID pRet, ulong i_uiUniqueId){

        bool ret=false;

        if(m_mapSystemExistingPuIdList.ContainsKey(i_uiUniqueId)){
            pRet = (PUID)m_mapSystemExistingPuIdList[i_uiUniqueId];
            ret = true;
        }
        return ret;
    }

    protected bool AddReal(ref PUID i_refPuId) {
        
        try{
            // A record with the same unique id is replaced with a warning rather than rejected,
            // which keeps Hashtable.Add from throwing on a duplicate key.
            if(m_mapSystemExistingPuIdList.ContainsKey(i_refPuId.uiUniqueId) ){
                m_mapSystemExistingPuIdList.Remove(i_refPuId.uiUniqueId);
                Utility.DNALOG_DNA_WARNING_RT("duplicated PUID (PUInfoStore::AddReal)");
            }
            m_mapSystemExistingPuIdList.Add(i_refPuId.uiUniqueId, i_refPuId);
        }catch(System.Exception ex){
            // Any exception is only written to the console, and the method still returns true.
            System.Console.WriteLine("{0}の例外が発生しました。", ex.GetType().FullName);
        }
        return true;
    }

/// <summary>
/// Identifies one process unit: unique id, connection id, attribute byte and the three category
/// bytes that IsFoundByCategory compares.
/// </summary>
public struct PUID
{
	public UInt64 uiUniqueId;
	public UInt32 uiConnId;
	public byte ucAttr;
	public byte ucCatHigh;
	public byte ucCatMiddle;
	public byte ucCatLow;
};
}
}

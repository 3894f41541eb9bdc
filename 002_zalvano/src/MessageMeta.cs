/*
 * Carries one message between process units: four public header fields for kind, sub-kind,
 * destination and source address, plus a byte payload held by the instance. The payload is filled
 * either by GetDataBuffer, which hands back a fresh array for the caller to write into, or by
 * SetData, which copies from the caller. Copy makes a deep duplicate, so a queued message shares
 * no buffer with its sender.
 */
using System;
namespace zalvano{

/*
//===========================================================================
// MessageMetaクラス
//
//  LocalプロセスユニットやServerプロセスユニットに対して送受信したいデータを
//  この構造体にリンクさせれば、送受信できます。
//  送受信可能なデータ形式としては、不定長とテンプレートの二種類を用意します。
//  どちらの場合もメッセージはコピーされます。
//
//  テンプレートの場合はtypeにより、基本型、ユーザ定義型の二種類があります。
//  データ構造は受け渡されるプロセスユニットに依存する仕様とする。
//
*/

public class MessageMeta{

    //===========
    // 定数定義
    //===========
    public enum MSGMETA_RET_CODE{
        MSGMETA_RET_ERROR           = -1,   /**< 送信リクエストを拒否する。*/
        MSGMETA_RET_NOT_PROCESSED   = -2,   /**< 受信リクエスト（受信も含まれる）を拒否する。 */
        MSGMETA_RET_SENDAGAIN       = -3,   /**< 送信リクエストを再申請する。 */
        MSGMETA_RET_SUCCEEDED       =  0,   /**< 送受信リクエストを承認する。*/
    }

    //===========
    // メンバー
    //===========
    /**
     *　メッセージ用のメタデータ
     *　「ヘッダ付きのデータ群」みたいなものをイメージしてください。
     */
    public UInt32   type;     //!<メッセージ種別
    public UInt32   id;       //!<サブメッセージ種別(TLV形式データのタグに相当?)

    public UInt64   dadr;     //!<宛先アドレス
    public UInt64   sadr;     //!<送信元アドレス 

    /**
     * メッセージのペイロード部分です。
     *   メッセージデータの配送のメカニズム
     *     送信元プロセスユニット（SessionPU等）は、dataBufを自身のメモリ上に作成、格納したのち
     *     そのメッセージをReceiveMessage(MessageMeta meta)を通じて受け渡す。
     *     受け取ったプロセスユニットはProcMessage(MessageMeta meta)の中でdataBufを取り出して用いる。
     */
    protected UInt32  m_uiSize;     //!< データのサイズ
    /// <summary>
    /// Stays null until GetDataBuffer or SetData runs, after which m_uiSize equals its length; Copy
    /// and OutputData test for null before touching it.
    /// </summary>
    protected byte[]  m_pData;      //!< データ

    //================
    // コンストラクタ
    //================
    public MessageMeta() {
        type        = 0;
        id          = 0;
        dadr        = 0;
        sadr        = 0;
        m_uiSize    = 0;
        m_pData     = null;
    }
    public MessageMeta(UInt32 ui_type, UInt32 ui_id, UInt64 ui_dadr, UInt64 ui_sadr){
        type        = ui_type;
        id          = ui_id;
        dadr        = ui_dadr;
        sadr        = ui_sadr;
        m_uiSize    = 0;
        m_pData     = null;
    }
    /*
    //===============
    // 仮想関数群
    //===============
    */
    public virtual UInt32 size(){
        return m_uiSize; 
    }
    public virtual byte[] data(){
        return m_pData;
    }
    /// <summary>
    /// Replaces any previous payload with a new zeroed array and returns that same array, so bytes
    /// the caller writes into it become the payload without a further copy.
    /// </summary>
    public virtual byte[] GetDataBuffer(UInt32 i_uiSize){
        m_pData     = new byte[i_uiSize];
        m_uiSize    = i_uiSize;
        return m_pData;
    }
	public virtual void SetData(UInt32 i_uiSize, byte[] i_pData) {
		// i_pData must hold at least i_uiSize bytes or Array.Copy throws ArgumentException; from a
		// longer array only the first i_uiSize bytes are kept.
		m_pData = new byte[i_uiSize];
		m_uiSize = i_uiSize;
		Array.Copy(i_pData, m_pData, m_uiSize);
	}
	public virtual int OutputData(UInt32 i_uiSize, byte[] i_pData) {
		if (m_pData == null || i_pData == null)
			return (0);
		if (m_uiSize < i_uiSize)
			i_uiSize = m_uiSize;
		Array.Copy(m_pData, i_pData, i_uiSize);

		// The count copied is clamped to the stored size, but the return is the destination's full
		// length; 0 means either array was null.
		return (i_pData.Length);
	}

    public virtual MessageMeta Copy(){
        MessageMeta pRet    = new MessageMeta();
        pRet.type           = type;
        pRet.id             = id;
        pRet.dadr           = dadr;
        pRet.sadr           = sadr;
        pRet.m_uiSize       = 0;
        pRet.m_pData        = null;

        // A message without payload copies as size 0 and null data; otherwise the new array is
        // independent of this one.
        if(m_pData != null){
            pRet.m_uiSize   = m_uiSize;
            pRet.m_pData    = new byte[m_uiSize];
            m_pData.CopyTo(pRet.m_pData, 0);
        }
        return pRet;
    }
};
} // namespace zalvano

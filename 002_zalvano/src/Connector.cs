/*
 * Base node of a two-way chain of message handlers. SetDownStream links a node below this one and
 * points that node's upstream link back here. After that, SendDownStream and SendUpStream hand a
 * MessageMeta to the neighbour's ReceiveDownStream or ReceiveUpStream. The base receive methods
 * reject every message, so a subclass overrides the direction it handles. A per-instance counter
 * tracks nested ConnectorThreadLock and ConnectorThreadUnlock calls and prints a console warning
 * when they nest or underflow.
 */
using System;

namespace zalvano
{
    public class Connector
    {

        public enum CONNECTOR_RET_CODE
        {
            ERROR = -1,
            OK = 0,
        };

        /// <summary>
        /// Set only through SetDownStream on the node above; it stays null at the top of a chain,
        /// and SendUpStream then returns the error code.
        /// </summary>
        protected Connector m_UpStream;
        protected Connector m_DownStream;

        /// <summary>
        /// Counts how deeply ConnectorThreadLock calls are nested; it is only a counter, and no
        /// synchronization object is acquired.
        /// </summary>
        private UInt32 m_LockCounter;

        public Connector()
        {
            m_LockCounter = 0;
        }

        public virtual MessageMeta.MSGMETA_RET_CODE ReceiveDownStream(MessageMeta i_pMeta)
        {
            return MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_ERROR;
        }

        public virtual MessageMeta.MSGMETA_RET_CODE ReceiveUpStream(MessageMeta i_pMeta)
        {
            return MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_ERROR;
        }

        public virtual CONNECTOR_RET_CODE SetDownStream(Connector i_pConnector)
        {
            // A null argument is rejected before either link changes, so an existing chain is left
            // as it was.
            if (i_pConnector == null)
            {
                return CONNECTOR_RET_CODE.ERROR;
            }
            m_DownStream = i_pConnector;
            // This back-link lets the lower node's SendUpStream reach this one; any upstream the
            // lower node had before is overwritten.
            m_DownStream.m_UpStream = this;
            return CONNECTOR_RET_CODE.OK;
        }

        protected MessageMeta.MSGMETA_RET_CODE SendDownStream(MessageMeta i_pMeta)
        {
            MessageMeta.MSGMETA_RET_CODE result = MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_ERROR;
            if (m_DownStream != null)
            {
                result = m_DownStream.ReceiveDownStream(i_pMeta);
            }
            return result;
        }

        protected MessageMeta.MSGMETA_RET_CODE SendUpStream(MessageMeta i_pMeta)
        {
            MessageMeta.MSGMETA_RET_CODE result = MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_ERROR;
            if (m_UpStream != null)
            {
                result = m_UpStream.ReceiveUpStream(i_pMeta);
            }
            return result;
        }

        /// <summary>
        /// Lock Counter
        /// </summary>
        protected void ConnectorThreadLock()
        {
            // The counter is incremented before the test: the first lock gives 1 and stays silent,
            // and a second lock before an unlock gives 2 and is reported.
            if (++m_LockCounter > 1)
            {
                Console.WriteLine("multiple lock is occured (lock count={0})", m_LockCounter);
            }
        }

        /// <summary>
        /// Unlock Counter
        /// </summary>
        protected void ConnectorThreadUnlock()
        {
            // Returning here keeps the unsigned counter from wrapping around to its maximum value.
            if (m_LockCounter == 0)
            {
                Console.WriteLine("over-unlock is occured, lock count is zero already.");
                return;
            }
            m_LockCounter--;
        }
    }
}

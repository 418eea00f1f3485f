/*
 * Holds a session ID paired with a process ID in two public fields.
 */
using System;

namespace RdaSessionManager
{
    class SessionData
    {
        public Int32 sessionID;
        public Int32 processID;

        public SessionData()
        {

        }
    }
}

/*
 * Holds one log message with its session and numeric type; the constructor sets the fields, and
 * only the get methods read them.
 */
using System;

namespace obnovik.util
{
    public class LogMsg
    {
        private String sessionId;
        private int type;
        private String msg;

        public LogMsg(String sessionId, int type, String msg)
        {
            this.sessionId = sessionId;
            this.type = type;
            this.msg = msg;
        }

        public String getSessionId()
        {
            return sessionId;
        }

        public int getType()
        {
            return type;
        }

        public String getMsg()
        {
            return msg;
        }
    }
}

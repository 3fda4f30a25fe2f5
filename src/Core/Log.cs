/*
 * Static logging entry points. Each level method adds a "*** Level: " prefix and passes the line
 * to printMsg. logEmphasize first sends four separator lines, then the message unchanged.
 */
using System;

namespace WeTube.Core
{
    public class Log
    {
        public static void d(Object msg)
        {
            printMsg("*** Debug: " + msg);
        }

        public static void i(Object msg)
        {
            printMsg("*** Info: " + msg);
        }

        public static void w(Object msg)
        {
            printMsg("*** Warning: " + msg);
        }

        public static void e(Object msg)
        {
            printMsg("*** Error: " + msg);
        }

        public static void logEmphasize(String msg)
        {
            printMsg("===============================================");
            printMsg("===============================================");
            printMsg("===============================================");
            printMsg("===============================================");
            printMsg(msg);
        }

        private static void printMsg(String msg)
        {
        }
    }
}

/*
 * Provides the entry points the database server calls for the four xp_regex procedures, each of
 * which passes its call handle and a fixed action to one shared handler. The handler counts the
 * call and builds the matching processor, whose constructor reads and checks the parameters. It
 * then runs the processor and ends the call with a done message. Any exception along that path
 * becomes an error message on the same handle, followed by a done message with a different status
 * and a return value of 1 instead of 0. The declarations at the end import native functions from
 * the server's opends60 library and from the operating system.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Diagnostics;

/// <summary>
/// The numeric values are not used; each exported proc picks its member directly.
/// </summary>
public enum MATCH_ACTION
{
    MATCH_ACTION_FORMAT = 1,
    MATCH_ACTION_SPLIT = 2,
    MATCH_ACTION_REPLACE = 3,
    MATCH_ACTION_MATCH = 4
}

/// <summary>
/// The server's handle for one call; this code only passes it on to opends60.
/// </summary>
public struct srv_proc { }

public unsafe class Module
{
    public static UInt32 __GetXpVersion()
    {
        // The result has 7 in its highest byte and zeros below it, giving 0x07000000.
        return (7 << 24);
    }


    // exported xp_regex_... procs, so SQL Server can find and call them
    public static unsafe int xp_regex_format(srv_proc* pSrvProc)
    {
        return MainRegexHandler(pSrvProc, MATCH_ACTION.MATCH_ACTION_FORMAT);
    }
    public static unsafe int xp_regex_split(srv_proc* pSrvProc)
    {
        return MainRegexHandler(pSrvProc, MATCH_ACTION.MATCH_ACTION_SPLIT);
    }
    public static unsafe int xp_regex_replace(srv_proc* pSrvProc)
    {
        return MainRegexHandler(pSrvProc, MATCH_ACTION.MATCH_ACTION_REPLACE);
    }
    public static unsafe int xp_regex_match(srv_proc* pSrvProc)
    {
        return MainRegexHandler(pSrvProc, MATCH_ACTION.MATCH_ACTION_MATCH);
    }


    /// <summary>
    /// Returns 0 when the processor finished and 1 when an exception from counting, parameter
    /// checks or processing was caught and reported to the client.
    /// </summary>
    public static unsafe int MainRegexHandler(srv_proc* pSrvProc, MATCH_ACTION action)
    {
        CProcessor processor = null;
        sbyte* pMessage;
        int retval;

        try
        {
            // create a processor based on what action to take
            CPerfCounters.totalCallsCounter.Increment();
            CPerfCounters.totalCallsPerSecCounter.Increment();
            // For the four exported procs exactly one case runs. The processor constructor can
            // already throw here, for example on a wrong parameter count.
            switch (action)
            {
                case MATCH_ACTION.MATCH_ACTION_FORMAT:
                    processor = new CFormatProcessor(pSrvProc);
                    break;
                case MATCH_ACTION.MATCH_ACTION_SPLIT:
                    processor = new CSplitProcessor(pSrvProc);
                    break;
                case MATCH_ACTION.MATCH_ACTION_REPLACE:
                    processor = new CReplaceProcessor(pSrvProc);
                    break;
                case MATCH_ACTION.MATCH_ACTION_MATCH:
                    processor = new CMatchProcessor(pSrvProc);
                    break;
            }
            // ok, do the work...
            processor.Process();
            // finish up
            srv_senddone(pSrvProc, 0x01, 0, 0);
            // The done message is sent only after Process returns, so a failure inside Process
            // takes the error path and sends its own done message instead.
            retval = 0;
        }
        catch(Exception e)
        {
            // return any exceptions as a SQL message to be printed
            string error = String.Format("An exception occurred: {0}", e.Message);

            // The message is copied into unmanaged memory as ANSI text with a trailing zero byte,
            // and characters outside the system ANSI code page are replaced.
            IntPtr pError = Marshal.StringToHGlobalAnsi(error);
            pMessage = (sbyte*)(pError.ToPointer());
            srv_sendmsg(
                pSrvProc,
                2,
                20001,
                16,
                1,
                null,
                0,
                0,
                pMessage,
                -1);

            // indicate that the proc failed
            srv_senddone(pSrvProc, 0x03, 0, 0);

            // The buffer is freed only after both server calls because srv_sendmsg reads the text
            // from it.
            Marshal.FreeHGlobal(pError);

            retval = 1;
        }

        return retval;
    }

    /// <summary>
    /// SuppressUnmanagedCodeSecurity skips the runtime's unmanaged-code permission stack walk on
    /// every call to these imports.
    /// </summary>
    [DllImport("opends60.dll"), SuppressUnmanagedCodeSecurity()]
    public static unsafe extern int srv_sendmsg(srv_proc* pSrvProc, int type, int number, byte severity, byte state, sbyte* pRpcName, int rpcNameLen, ushort line, sbyte* pText, int textLen);

    [DllImport("opends60.dll"), SuppressUnmanagedCodeSecurity()]
    public static unsafe extern int srv_senddone(srv_proc* pSrvProc, ushort status, ushort info, int count);

    [DllImport("KERNEL32.DLL"), SuppressUnmanagedCodeSecurity()]
    public static unsafe extern int HeapFree(void* pHeap, uint flags, void * pMem);

    [DllImport("KERNEL32.DLL"), SuppressUnmanagedCodeSecurity()]
    public static unsafe extern void * GetProcessHeap();

    [DllImport("KERNEL32.DLL"), SuppressUnmanagedCodeSecurity()]
    public static unsafe extern void *HeapAlloc(void* pHeap, uint flags, uint bytes);

    [DllImport("opends60.dll"), SuppressUnmanagedCodeSecurity()]
    public static unsafe extern int srv_paraminfo(srv_proc* pSrvProc, int index, byte* pType, uint* pMaxLen, uint* pActualLen, byte* pData, int* pIsNull);

    [DllImport("opends60.dll"), SuppressUnmanagedCodeSecurity()]
    public static unsafe extern int srv_paramsetoutput(srv_proc* pSrvProc, int index, byte* pData, uint length, int isNull);

    [DllImport("opends60.dll"), SuppressUnmanagedCodeSecurity()]
    public static unsafe extern int srv_rpcparams(srv_proc* pSrvProc);

    [DllImport("opends60.dll"), SuppressUnmanagedCodeSecurity()]
    public static unsafe extern int srv_paramstatus(srv_proc* pSrvProc, int index);

    [DllImport("ntdll.dll"), SuppressUnmanagedCodeSecurity()]
    public static unsafe extern int a(void* p0, uint p1, void* p2);
}

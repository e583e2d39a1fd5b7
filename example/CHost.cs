using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Example host, a stand-in for SQL Server: it keeps xp_regex loaded, builds each call in the
/// stand-in ODS library (stubs/opends60.c), calls the procedure and reads back its answer.
/// </summary>
public unsafe class CHost
{
    private srv_proc* m_pSrvProc;
    private int m_paramCount;

    public CHost()
    {
        m_pSrvProc = host_newcall();
    }

    /// <summary>
    /// Adds the next parameter; null data passes SQL NULL.
    /// </summary>
    public void AddParameter(byte type, uint maxLen, byte[] data, bool output)
    {
        uint length = (null == data) ? 0 : (uint)data.Length;
        host_addparam(m_pSrvProc, type, maxLen, data, length, (null == data) ? 1 : 0, output ? 1 : 0);
        m_paramCount++;
    }

    /// <summary>
    /// Adds an argument as the command line gives it: NULL, a whole number (int), N'text'
    /// (nvarchar) or any other text (varchar).
    /// </summary>
    public void AddArgument(String arg)
    {
        int number;
        byte[] data;

        if ("NULL" == arg)
        {
            AddParameter(0xA7, 0, null, false);
        }
        else if (Int32.TryParse(arg, out number))
        {
            AddParameter(0x38, sizeof(int), BitConverter.GetBytes(number), false);
        }
        else if (IsUnicode(arg))
        {
            data = Encoding.Unicode.GetBytes(arg.Substring(2, arg.Length - 3));
            AddParameter(0xE7, (uint)data.Length, data, false);
        }
        else
        {
            data = Encoding.Default.GetBytes(arg);
            AddParameter(0xA7, (uint)data.Length, data, false);
        }
    }

    private static bool IsUnicode(String arg)
    {
        return arg.Length >= 3 && arg.StartsWith("N'") && arg.EndsWith("'");
    }

    public int Call(String proc)
    {
        switch (proc)
        {
            case "xp_regex_format":
                return Module.xp_regex_format(m_pSrvProc);
            case "xp_regex_split":
                return Module.xp_regex_split(m_pSrvProc);
            case "xp_regex_replace":
                return Module.xp_regex_replace(m_pSrvProc);
            case "xp_regex_match":
                return Module.xp_regex_match(m_pSrvProc);
        }
        throw new ArgumentException(String.Format("Could not find stored procedure '{0}'.", proc));
    }

    /// <summary>
    /// The value of the last parameter, null for NULL.
    /// </summary>
    public String GetOutput()
    {
        byte type;
        uint maxLen;
        uint actualLen;
        int isNull;

        Module.srv_paraminfo(m_pSrvProc, m_paramCount, &type, &maxLen, &actualLen, null, &isNull);

        if (0 != isNull)
        {
            return null;
        }

        byte[] data = new byte[actualLen + 1];

        fixed (byte* pData = data)
        {
            Module.srv_paraminfo(m_pSrvProc, m_paramCount, &type, &maxLen, &actualLen, pData, &isNull);
            if (0xE7 == type)
            {
                return new CUnicodeParameter(pData, actualLen).GetString();
            }
            return new CAnsiParameter(pData, actualLen).GetString();
        }
    }

    /// <summary>
    /// The message that the procedure sent, as the server prints it, or null when it sent none.
    /// </summary>
    public String GetMessage()
    {
        int number;
        int severity;
        IntPtr pText = host_message(m_pSrvProc, &number, &severity);

        if (IntPtr.Zero == pText)
        {
            return null;
        }
        return String.Format("Msg {0}, Level {1}: {2}", number, severity, Marshal.PtrToStringAnsi(pText));
    }

    public int GetDoneStatus()
    {
        return host_donestatus(m_pSrvProc);
    }

    /// <summary>
    /// One call as the command line gives it: the arguments, then the OUTPUT parameter, NULL until
    /// the procedure sets it, nvarchar(4000) when the first argument is N'text', else varchar(8000).
    /// </summary>
    public static CHost Run(String proc, String[] args, out int retval)
    {
        CHost host = new CHost();

        foreach (String arg in args)
        {
            host.AddArgument(arg);
        }
        host.AddParameter((args.Length > 0 && IsUnicode(args[0])) ? (byte)0xE7 : (byte)0xA7, 8000, null, true);
        retval = host.Call(proc);
        return host;
    }

    /// <summary>
    /// Reads a counter of the xp_regex category back by name, as a monitor would.
    /// </summary>
    public static long ReadCounter(String name)
    {
        return new PerformanceCounter("xp_regex", name, true).RawValue;
    }

    /// <summary>
    /// PROC ARG... [GO PROC ARG...]...
    /// </summary>
    public static int Main(String[] args)
    {
        int failed = 0;
        int start = 0;

        Console.WriteLine("Extended procedure API version {0}", Module.__GetXpVersion() >> 24);

        for (int i = 0; i <= args.Length; i++)
        {
            if (i < args.Length && "GO" != args[i])
            {
                continue;
            }
            if (i > start)
            {
                try
                {
                    int retval;
                    CHost host = Run(args[start], args.Skip(start + 1).Take(i - start - 1).ToArray(), out retval);
                    Console.WriteLine(host.GetMessage() ?? host.GetOutput() ?? "NULL");
                    failed |= retval;
                }
                catch (ArgumentException e)
                {
                    Console.WriteLine(e.Message);
                    failed = 1;
                }
            }
            start = i + 1;
        }

        if (PerformanceCounterCategory.Exists("xp_regex"))
        {
            foreach (PerformanceCounter counter in new PerformanceCounterCategory("xp_regex").GetCounters())
            {
                Console.WriteLine("{0}: {1}", counter.CounterName, ReadCounter(counter.CounterName));
            }
        }
        return failed;
    }

    [DllImport("opends60.dll")]
    private static extern srv_proc* host_newcall();

    [DllImport("opends60.dll")]
    private static extern void host_addparam(srv_proc* p, byte type, uint maxLen, byte[] data, uint len, int isNull, int output);

    [DllImport("opends60.dll")]
    private static extern IntPtr host_message(srv_proc* p, int* number, int* severity);

    [DllImport("opends60.dll")]
    private static extern int host_donestatus(srv_proc* p);
}

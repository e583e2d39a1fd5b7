/*
 * Turns one server call into a regex operation. The base constructor checks the parameter count
 * and that the last parameter is OUTPUT, then reads parameter 1 as the input text and compiles
 * parameter 2 as the pattern. Each subclass declares how many parameters it adds after those two,
 * and its Process reads them and writes one string through SetOutput. Match takes three parameters
 * in all, while format, replace and split take four, with the extra one at position 3.
 */
using System;
using System.Text.RegularExpressions;

unsafe public abstract partial class CProcessor
{
    private srv_proc* m_pSrvProc;
    private int m_outParamIndex;
    private String m_inputString;
    private Regex m_regex;

    public CProcessor(srv_proc* pSrvProc)
    {
        m_pSrvProc = pSrvProc;

        int nParamCount = Module.srv_rpcparams(pSrvProc);

        // GetExtraParameterCount is a virtual call made inside this constructor, so the override
        // runs before the subclass constructor body and must not rely on subclass fields.
        if (nParamCount != GetExtraParameterCount() + 3)
        {
            int expectedParams = GetExtraParameterCount() + 3;
            throw new ArgumentException(String.Format("This procedure takes {0} parameters", expectedParams));
        }

        // Parameters are numbered from 1, so the count is also the index of the last parameter.
        int status = Module.srv_paramstatus(pSrvProc, nParamCount);

        if ((status & 0x01) != 0x01)
        {
            throw new ArgumentException("The last parameter should be an OUTPUT parameter");
        }

        m_outParamIndex = nParamCount;


        CParameter parameter = GetParameter(1);

        if (null == parameter)
        {
            throw new ArgumentNullException("The input string (parameter 1) was not provided");
        }

        m_inputString = parameter.GetString();


        parameter = GetParameter(2);

        if (null == parameter)
        {
            throw new ArgumentNullException("The regular expression (parameter 2) was not provided");
        }

        String regexText = parameter.GetString();

        try
        {
            // The regex is built with no options or timeout, and a null or malformed pattern is
            // reported with one fixed message.
            m_regex = new Regex(regexText);
        }
        catch (Exception)
        {
            throw new ArgumentException("Error creating regex. Check syntax.");
        }
    }

    public abstract void Process();

    protected String GetInputString() { return m_inputString; }

    protected Regex GetRegex() { return m_regex; }

    protected virtual int GetExtraParameterCount() { return 0; }
}

public class CFormatProcessor : CProcessor
{
    public unsafe CFormatProcessor(srv_proc* pSrvProc) : base(pSrvProc) { }

    public override void Process()
    {
        CParameter formatParam;

        // A null input makes Regex throw ArgumentNullException, which the module's handler reports
        // to the client.
        Match match = GetRegex().Match(GetInputString());

        // With no match, no output is set and parameter 3 is never read. For example, input
        // "ab-12" with pattern "(\w+)-(\d+)" and format "$2$1" gives "12ab".
        if (match.Success)
        {
            formatParam = GetParameter(3);

            if (null == formatParam)
            {
                throw new ArgumentNullException("The format string (parameter 3) was not provided");
            }

            SetOutput(match.Result(formatParam.GetString()));
        }
    }

    protected override int GetExtraParameterCount() { return 1; }
}

public class CMatchProcessor : CProcessor
{
    public override void  Process()
    {
        if (GetRegex().IsMatch(GetInputString()))
        {
            SetOutput("Matched");
        }
        else
        {
            SetOutput("Failed");
        }
    }

    public unsafe CMatchProcessor(srv_proc* pSrvProc) : base(pSrvProc) { }
}

public class CReplaceProcessor : CProcessor
{
    public unsafe CReplaceProcessor(srv_proc* pSrvProc) : base(pSrvProc) { }

    public override void Process()
    {
        CParameter replaceParam = GetParameter(3);

        if (null == replaceParam)
        {
            throw new ArgumentNullException("The replacement string (parameter 3) was not provided");
        }

        // Replace changes every match and expands $ group references: input "a1b2" with pattern
        // "\d" and replacement "#" gives "a#b#".
        SetOutput(GetRegex().Replace(GetInputString(), replaceParam.GetString()));
    }

    protected override int GetExtraParameterCount() { return 1; }
}

public class CSplitProcessor : CProcessor
{
    public unsafe CSplitProcessor(srv_proc* pSrvProc) : base(pSrvProc) { }

    public override void Process()
    {
        CIntParameter splitNumberParam = null;

        try
        {
            splitNumberParam = (CIntParameter)(GetParameter(3));
        }
        catch (InvalidCastException)
        {
            throw new ArgumentException("The split number (the third parameter) must be an INT");
        }

        // The split number is 1-based while Split takes a 0-based index, so 1 selects the first
        // piece and 0 becomes -1, which returns null.
        SetOutput(CSplitter.Split(GetInputString(), GetRegex(), splitNumberParam.GetInt() - 1));
    }

    protected override int GetExtraParameterCount() { return 1; }
}

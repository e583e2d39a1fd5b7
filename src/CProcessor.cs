using System;
using System.Text;

unsafe public abstract partial class CProcessor
{
    /// <summary>
    /// Reads parameter index (1-based) through opends60; null when there is no such parameter or
    /// its type is not one of the text or int types.
    /// </summary>
    protected CParameter GetParameter(int index)
    {
        byte type;
        uint maxLen;
        uint actualLen;
        int isNull;

        // 0 (FAIL) means there is no such parameter.
        if (0 == Module.srv_paraminfo(m_pSrvProc, index, &type, &maxLen, &actualLen, null, &isNull))
        {
            return null;
        }

        if (0 != isNull)
        {
            return new CNullParameter();
        }

        // The extra room keeps an empty value's pointer valid and an int read within the buffer.
        byte[] data = new byte[actualLen + sizeof(int)];

        fixed (byte* pData = data)
        {
            Module.srv_paraminfo(m_pSrvProc, index, &type, &maxLen, &actualLen, pData, &isNull);

            switch (type)
            {
                case 0xA7: // varchar
                case 0xAF: // char
                case 0x27: // varchar, old form
                case 0x2F: // char, old form
                case 0x23: // text
                    return new CAnsiParameter(pData, actualLen);
                case 0xE7: // nvarchar
                case 0xEF: // nchar
                case 0x63: // ntext
                    return new CUnicodeParameter(pData, actualLen);
                case 0x38: // int
                case 0x26: // intn
                    return new CIntParameter(pData);
            }
        }

        return null;
    }

    /// <summary>
    /// Writes the result into the OUTPUT parameter, encoded for its declared type and cut to its
    /// maximum length; null sets it to NULL.
    /// </summary>
    protected void SetOutput(String output)
    {
        byte type;
        uint maxLen;
        uint actualLen;
        int isNull;

        if (null == output)
        {
            Module.srv_paramsetoutput(m_pSrvProc, m_outParamIndex, null, 0, 1);
            return;
        }

        Module.srv_paraminfo(m_pSrvProc, m_outParamIndex, &type, &maxLen, &actualLen, null, &isNull);

        bool unicode = (0xE7 == type || 0xEF == type || 0x63 == type);
        byte[] data = (unicode ? Encoding.Unicode : Encoding.Default).GetBytes(output);

        fixed (byte* pData = data)
        {
            Module.srv_paramsetoutput(m_pSrvProc, m_outParamIndex, pData, Math.Min((uint)data.Length, maxLen), 0);
        }
    }
}

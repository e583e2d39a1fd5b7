/*
 * Holds one procedure parameter's value as text. Subclasses decode it from a raw server buffer as
 * ANSI text, UTF-16 text or a 32-bit integer, or hold null.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;

public class CParameter 
{
    private String m_string;

    public virtual String GetString() { return m_string; }
    protected CParameter() { m_string = null; }
    protected void SetString(String value) { m_string = value; }
}


public class CNullParameter : CParameter
{
    public CNullParameter() { SetString(null); }
}

public class CAnsiParameter : CParameter
{
    private CAnsiParameter() { }

    public unsafe CAnsiParameter(byte* pData, uint cbLength)
    {
        SetString(Marshal.PtrToStringAnsi(new IntPtr(pData), (int)cbLength));
    }
}

public class CUnicodeParameter : CParameter
{
    private CUnicodeParameter() { }

    public unsafe CUnicodeParameter(byte* pData, uint cbLength)
    {
        // The length arrives in bytes and UTF-16 uses two per character, so 10 bytes give 5
        // characters and an odd last byte is dropped.
        SetString(Marshal.PtrToStringUni(new IntPtr(pData), (int)cbLength >> 1));
    }
}

public class CIntParameter : CParameter
{
    private int m_value;

    private CIntParameter() { }

    public unsafe CIntParameter(byte* pData)
    {
        // Reads four bytes as an int in machine byte order, and GetString returns its decimal text
        // so an INT can stand in for a string.
        m_value = *(int*)(pData);
    }

    public int GetInt() { return m_value; }

    public override String GetString()
    {
        return m_value.ToString();
    }
}

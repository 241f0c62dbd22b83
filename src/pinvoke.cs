/*
 * Declares Windows CryptoAPI interop: structures laid out for native key-provider information and
 * an RSA public-key blob header, plus an import of CryptDecodeObject from crypt32.dll.
 */
using System;
using System.Runtime.InteropServices;

public struct CRYPT_KEY_PROV_INFO
{
    [MarshalAs(UnmanagedType.LPWStr)]
    public string ContainerName;
    [MarshalAs(UnmanagedType.LPWStr)]
    public string ProvName;
    public uint ProvType;
    public uint Flags;
    public uint ProvParam;
    public IntPtr rgProvParam;
    public uint KeySpec;
}

public struct PUBKEYBLOBHEADERS
{
    public byte bType;
    public byte bVersion;
    public Int16 reserved;
    public uint aiKeyAlg;
    public uint magic;
    public uint bitlen;
    public uint pubexp;
}

public class Win32
{
    /// <summary>
    /// SetLastError lets a caller read the Win32 error through Marshal.GetLastWin32Error after a
    /// false return.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern bool CryptDecodeObject(uint dwCertEncodingType, uint lpszStructType, byte[] pbEncoded, uint cbEncoded, uint dwFlags, [In, Out] byte[] pvStructInfo, ref uint pcbStructInfo);
}

/*
 * Declares a COM interface matched by GUID and called by DispId. Each method returns a VARIANT and
 * also reports an error code and error message through VARIANT out parameters, which a caller
 * reads after the call returns. The methods connect to a named database, optionally with
 * credentials, and fetch a user list.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace LoodsmanServerApplication
{
    [TypeIdentifier]
    [Guid("C716BFC0-D74C-4644-8D13-478EA5DB0D1F")]
    [ComImport]
    public interface IMainSystem
    {
        [DispId(11)]
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        object ConnectToDB([In, MarshalAs(UnmanagedType.BStr)] string stDBName, [MarshalAs(UnmanagedType.Struct)] out object errCode, [MarshalAs(UnmanagedType.Struct)] out object errMsg);

        [DispId(88)]
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        object GetUserList([MarshalAs(UnmanagedType.Struct)] out object errCode, [MarshalAs(UnmanagedType.Struct)] out object errMsg);

        /// <summary>
        /// The Ex variant adds user and password BSTR arguments to ConnectToDB's database name.
        /// </summary>
        [DispId(66)]
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        object ConnectToDBEx([In, MarshalAs(UnmanagedType.BStr)] string stDBName, [In, MarshalAs(UnmanagedType.BStr)] string stUser, [In, MarshalAs(UnmanagedType.BStr)] string stPassword, [MarshalAs(UnmanagedType.Struct)] out object errCode, [MarshalAs(UnmanagedType.Struct)] out object errMsg);
    }
}

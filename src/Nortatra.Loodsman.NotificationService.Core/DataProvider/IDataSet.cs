/*
 * Declares a COM interface that is matched to an existing COM type by its GUID through
 * TypeIdentifier and ComImport. Calls are dispatched by DispId, so each number must agree with the
 * server's type. Strings cross as BSTR and values as VARIANT. The members cover row movement
 * (First, Next, Eof), a name-keyed field indexer, a column count with names by index, and a DATA
 * value.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DataProvider
{
    [TypeIdentifier]
    [Guid("AAE5A095-1616-4AA6-A14D-D2C973191E79")]
    [ComImport]
    public interface IDataSet
    {
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void First();

        [DispId(3)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Next();

        /// <summary>
        /// IndexerName makes the COM-visible property name FieldValue rather than the default Item.
        /// </summary>
        [IndexerName("FieldValue")]
        [DispId(9)]
        object this[[In, MarshalAs(UnmanagedType.BStr)] string Name]
        {
            [DispId(9)]
            [return: MarshalAs(UnmanagedType.Struct)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(9)]
            [param: In]
            [param: MarshalAs(UnmanagedType.Struct)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [DispId(10)]
        int FieldCount
        {
            [DispId(10)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// SpecialName with the get_ prefix exposes an indexed property getter as a plain method
        /// that takes an int index, because C# cannot declare named indexed properties.
        /// </summary>
        [SpecialName]
        [DispId(11)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string get_FieldName([In] int Index);

        [DispId(6)]
        object DATA
        {
            [DispId(6)]
            [return: MarshalAs(UnmanagedType.Struct)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(6)]
            [param: In]
            [param: MarshalAs(UnmanagedType.Struct)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [DispId(8)]
        bool Eof
        {
            [DispId(8)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }
}

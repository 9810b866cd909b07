/*
 * Declares three Office ribbon COM interfaces locally. TypeIdentifier with the matching GUIDs lets
 * the runtime treat them as equivalent to the Office types. IRibbonExtensibility returns the
 * ribbon XML for a ribbon id, IRibbonUI invalidates the ribbon, and IRibbonControl exposes a
 * control's id, context and tag. The dispatch ids and the BSTR and IDispatch marshalling must
 * match the COM definitions.
 */
using IxreDex;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [ComImport]
    [TypeIdentifier]
    [Guid("000C03A7-0000-0000-C000-000000000046")]
    public interface IRibbonUI
    {
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Invalidate();
    }

    [ComImport]
    [Guid("000C0396-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    public interface IRibbonExtensibility
    {
        /// <summary>
        /// The ribbon id arrives as a BSTR, and the returned XML is marshalled back as a BSTR.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetCustomUI([In][MarshalAs(UnmanagedType.BStr)] string RibbonID);
    }

    [ComImport, Guid("000C0395-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    public interface IRibbonControl
    {
        [DispId(1)]
        string Id
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(2)]
        object Context
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }

        [DispId(3)]
        string Tag
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }
}

/*
 * Declares a COM callback interface, identified by its GUID, with four notifications that each
 * receive one late-bound IDispatch object carrying call data.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DatevCtiBuddyLib
{
    /// <summary>
    /// Statt eines Ereignisses programmiert der CTI-Client eine Funktionsschnittstelle
    /// aus vier Funktionen. Die Schnittstelle wird selbst definiert.
    /// </summary>
    [ComImport]
    [Guid("2C706C43-A0E8-4B18-98C2-BF1629AAD7C4")]
    [TypeIdentifier]
    public interface IDatevCtiNotification
    {
        /// <summary>
        /// The DispId numbers let IDispatch callers reach each method by number, so renumbering
        /// them breaks existing callers.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void NewCall([In][MarshalAs(UnmanagedType.IDispatch)] object pCallData);

        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void NewJournal([In][MarshalAs(UnmanagedType.IDispatch)] object pCallData);

        [DispId(3)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void CallStateChanged([In][MarshalAs(UnmanagedType.IDispatch)] object pCallData);

        /// <summary>
        /// As with the other three methods, the argument is marshalled as an IDispatch COM object
        /// rather than a typed managed value.
        /// </summary>
        [DispId(4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void CallAdressatChanged([In][MarshalAs(UnmanagedType.IDispatch)] object pCallData);
    }
}

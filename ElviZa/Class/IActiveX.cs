/*
 * Declares the COM contracts for MyObject. The dual interface lets scripts read and write a string
 * property and call SayHello; the dispatch-only interface defines the event callback that carries
 * a string back. Late-bound callers bind to the fixed DispIds.
 */
using System;
using System.Runtime.InteropServices;

namespace ElviZa.Class
{
    [ComVisible(true)]
    [Guid("2F0E8A5C-3B1D-4C7E-9A64-5D8B1E2F3A41")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IActiveX
    {
        [DispId(1)]
        String CustomProperty { get; set; }

        [DispId(2)]
        void SayHello(string who);
    }

    [ComVisible(true)]
    [Guid("6C3D9B7E-4A2F-4E81-B5C0-7F1A2D3E4B52")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IActiveXEvents
    {
        [DispId(1)]
        void OnUpdateString(string data);
    }
}

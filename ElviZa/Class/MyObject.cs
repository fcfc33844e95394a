/*
 * Exposes a COM-creatable class under ProgId MyObject. Its only behavior is that SayHello raises
 * OnUpdateString with the given text, and COM clients receive that through the IActiveXEvents
 * source interface.
 */
using Microsoft.VisualBasic;
using System;
using System.Runtime.InteropServices;
namespace ElviZa.Class
{
    [ProgId("MyObject")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("7A5D58C7-1C27-4DFF-8C8F-F5876FF94C64")]
    [ComSourceInterfaces(typeof(IActiveXEvents))]
    public class MyObject : IActiveX
    {
        [ComVisible(true)]
        public String CustomProperty { get; set; }

        [ComVisible(true)]
        public void SayHello(string who)
        {
            // With no subscriber, the null-conditional call skips the event and returns silently.
            OnUpdateString?.Invoke(who);
        }

        public delegate void OnContextChangeHandler(String data);

        public event OnContextChangeHandler OnUpdateString;
    }
}

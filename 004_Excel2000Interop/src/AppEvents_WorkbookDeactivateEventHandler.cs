/*
 * Declares a delegate for a workbook deactivate notification whose single Workbook argument is
 * marshaled as a COM interface pointer.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Excel2000.Interop
{
    [ComVisible(false)]
    public delegate void AppEvents_WorkbookDeactivateEventHandler([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)] Workbook Wb);
}

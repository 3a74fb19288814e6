/*
 * Declares the delegate type that handles a workbook before-save notification coming from COM.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Excel2000.Interop
{
    /// <summary>
    /// Cancel is passed by reference, so a value the handler assigns is returned to the COM caller.
    /// </summary>
    [ComVisible(false)]
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)] Workbook Wb, [System.Runtime.InteropServices.InAttribute()] bool SaveAsUI, [System.Runtime.InteropServices.InAttribute()] ref bool Cancel);
}

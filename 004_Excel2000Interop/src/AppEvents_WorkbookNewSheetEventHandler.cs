/*
 * Declares a delegate for a new-sheet notification that receives the Workbook and the added sheet.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Excel2000.Interop
{
    /// <summary>
    /// Sh is typed as object and marshaled as IDispatch, so handlers cast it to a sheet type before
    /// using typed members.
    /// </summary>
    [ComVisible(false)]
    public delegate void AppEvents_WorkbookNewSheetEventHandler([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)] Workbook Wb, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object Sh);
}

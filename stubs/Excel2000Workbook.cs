// Stand-in for Excel 2000's COM interface Workbook (Excel type library), which is not on this machine.
// Declaration only, so that the event delegates of 004_Excel2000Interop compile; there is no Excel here.
using System.Runtime.InteropServices;

namespace Excel2000.Interop
{
    [ComImport, Guid("000208DA-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Workbook
    {
    }
}

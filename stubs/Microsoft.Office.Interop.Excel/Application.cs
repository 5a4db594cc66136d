// Stand-in for Microsoft.Office.Interop.Excel: Excel is a host program that can't run here.
// The code only names the type Application (a parameter of Log.Fatal and aliases), so an empty
// interface is the whole stand-in.
namespace Microsoft.Office.Interop.Excel
{
    public interface Application
    {
    }
}

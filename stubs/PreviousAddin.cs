// Stand-in for the previous version's Excel add-in assembly: one COM-visible class with the id
// that Program.cs unregisters. stubs/previous-version compiles it with mcs.
using System.Runtime.InteropServices;

[ComVisible(true)]
[Guid("FBB2D279-B30A-4E0F-86CA-0F90814B4D99")]
public class PreviousAddin
{
}

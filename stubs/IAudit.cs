// Stand-in for the maker's Talrenia.Common.Models.IAudit (not served by any registry): an empty
// marker, since nothing in this library reads a member of it.
namespace Talrenia.Common.Models;

public interface IAudit
{
}

// Stand-in for the maker's Talrenia.Common.EFCore.IDbContext (not served by any registry): the
// members of a database context that this library calls.
namespace Talrenia.Common.EFCore;

public interface IDbContext
{
    /// <summary>The user the current changes are made for; null for background work.</summary>
    string? UserName { get; set; }

    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}

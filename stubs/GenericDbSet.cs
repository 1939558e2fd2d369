// Stand-in for the maker's Talrenia.Common.EFCore.GenericDbSet (not served by any registry): a set
// typed by an interface that hands every call on to EF Core's DbSet of the concrete entity class.
using System.Collections;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace Talrenia.Common.EFCore;

public class GenericDbSet<T> : IQueryable<T> where T : class
{
    private readonly IQueryable<T> query;
    private readonly Func<T> create;
    private readonly Action<T> add;
    private readonly Func<object?[], ValueTask<T?>> find;

    private GenericDbSet(IQueryable<T> query, Func<T> create, Action<T> add, Func<object?[], ValueTask<T?>> find)
    {
        this.query = query;
        this.create = create;
        this.add = add;
        this.find = find;
    }

    /// <summary>Wraps the DbSet of TEntity, the class that implements T.</summary>
    public static GenericDbSet<T> For<TEntity>(DbSet<TEntity> set) where TEntity : class, T, new() =>
        new AsyncSet(set, () => new TEntity(), entity => set.Add((TEntity)entity), async keys => await set.FindAsync(keys));

    /// <summary>Creates a new, untracked entity of the concrete class.</summary>
    public T New() => create();

    public void Add(T entity) => add(entity);

    public ValueTask<T?> FindAsync(params object?[] keyValues) => find(keyValues);

    public Type ElementType => typeof(T);
    public Expression Expression => query.Expression;
    public IQueryProvider Provider => query.Provider;
    public IEnumerator<T> GetEnumerator() => query.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// EF Core's async calls need the set to be IAsyncEnumerable at run time, while the declared
    /// type stays plain IQueryable so that LINQ calls on it are not ambiguous.
    /// </summary>
    private sealed class AsyncSet(IQueryable<T> query, Func<T> create, Action<T> add, Func<object?[], ValueTask<T?>> find)
        : GenericDbSet<T>(query, create, add, find), IAsyncEnumerable<T>
    {
        public IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default) =>
            ((IAsyncEnumerable<T>)query).GetAsyncEnumerator(cancellationToken);
    }
}

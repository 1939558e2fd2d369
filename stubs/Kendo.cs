// Stand-in for Telerik's Kendo.Mvc server library (not served by any registry): the request and
// result types of a grid read and ToDataSourceResult, which filters, counts, sorts and pages a
// sequence, inside the database query when the source is an EF Core query.
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Kendo.Mvc;
using Kendo.Mvc.UI;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace Kendo.Mvc
{
    [JsonConverter(typeof(JsonStringEnumConverter<ListSortDirection>))]
    public enum ListSortDirection
    {
        Ascending,
        Descending
    }

    public class SortDescriptor
    {
        public string Member { get; set; } = "";
        public ListSortDirection SortDirection { get; set; }
    }

    /// <summary>One condition on a member: eq, neq, contains, gt, gte, lt or lte.</summary>
    public class FilterDescriptor
    {
        public string Member { get; set; } = "";
        /// <summary>
        /// Kendo's own FilterDescriptor takes Operator as the FilterOperator enum. This stub takes
        /// a case-insensitive string such as eq or contains, and throws on any other.
        /// </summary>
        public string Operator { get; set; } = "eq";
        public object? Value { get; set; }
    }
}

namespace Kendo.Mvc.UI
{
    /// <summary>
    /// Kendo's DataSourceRequest also carries Groups and Aggregates. This stub has neither, so its
    /// results are never grouped or aggregated.
    /// </summary>
    public class DataSourceRequest
    {
        /// <summary>One-based; with PageSize 0 every row is returned.</summary>
        public int Page { get; set; } = 1;
        public int PageSize { get; set; }
        public IList<SortDescriptor>? Sorts { get; set; }
        /// <summary>All filters must hold.</summary>
        public IList<FilterDescriptor>? Filters { get; set; }
    }

    public class DataSourceResult
    {
        public IEnumerable? Data { get; set; }
        /// <summary>The number of rows that pass the filters, before paging.</summary>
        public int Total { get; set; }
        public object? Errors { get; set; }
    }
}

namespace Kendo.Mvc.Extensions
{
    public static class QueryableExtensions
    {
        public static DataSourceResult ToDataSourceResult<T>(this IEnumerable<T> source, DataSourceRequest request)
        {
            IQueryable<T> query = Filter(source.AsQueryable(), request);
            int total = query.Count();
            return new DataSourceResult { Data = SortAndPage(query, request).ToList(), Total = total };
        }

        public static async Task<DataSourceResult> ToDataSourceResultAsync<T>(this IQueryable<T> source, DataSourceRequest request, CancellationToken cancellationToken = default)
        {
            if (source.Provider is not IAsyncQueryProvider)
            {
                return source.ToDataSourceResult(request);
            }
            IQueryable<T> query = Filter(source, request);
            int total = await query.CountAsync(cancellationToken);
            return new DataSourceResult { Data = await SortAndPage(query, request).ToListAsync(cancellationToken), Total = total };
        }

        private static IQueryable<T> Filter<T>(IQueryable<T> query, DataSourceRequest request)
        {
            foreach (FilterDescriptor filter in request.Filters ?? [])
            {
                ParameterExpression row = Expression.Parameter(typeof(T), "row");
                Expression member = Expression.PropertyOrField(row, filter.Member);
                Expression value = Expression.Constant(ConvertValue(filter.Value, member.Type), member.Type);
                Expression condition = filter.Operator.ToLowerInvariant() switch
                {
                    "eq" => Expression.Equal(member, value),
                    "neq" => Expression.NotEqual(member, value),
                    "gt" => Expression.GreaterThan(member, value),
                    "gte" => Expression.GreaterThanOrEqual(member, value),
                    "lt" => Expression.LessThan(member, value),
                    "lte" => Expression.LessThanOrEqual(member, value),
                    "contains" => Expression.AndAlso(Expression.NotEqual(member, Expression.Constant(null, member.Type)),
                        Expression.Call(Expression.Call(member, nameof(string.ToLower), null),
                            nameof(string.Contains), null, Expression.Constant(filter.Value?.ToString()?.ToLower() ?? "", typeof(string)))),
                    _ => throw new ArgumentException($"Unknown filter operator '{filter.Operator}'")
                };
                query = query.Where(Expression.Lambda<Func<T, bool>>(condition, row));
            }
            return query;
        }

        private static IQueryable<T> SortAndPage<T>(IQueryable<T> query, DataSourceRequest request)
        {
            bool first = true;
            foreach (SortDescriptor sort in request.Sorts ?? [])
            {
                ParameterExpression row = Expression.Parameter(typeof(T), "row");
                Expression member = Expression.PropertyOrField(row, sort.Member);
                string method = (first ? "OrderBy" : "ThenBy") + (sort.SortDirection == ListSortDirection.Descending ? "Descending" : "");
                query = query.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method, [typeof(T), member.Type],
                    query.Expression, Expression.Quote(Expression.Lambda(member, row))));
                first = false;
            }
            if (request.PageSize > 0)
            {
                query = query.Skip((Math.Max(request.Page, 1) - 1) * request.PageSize).Take(request.PageSize);
            }
            return query;
        }

        /// <summary>A value read from JSON arrives as a JsonElement and is read as the member's type.</summary>
        private static object? ConvertValue(object? value, Type type)
        {
            if (value is JsonElement element)
            {
                return element.Deserialize(type);
            }
            if (value == null)
            {
                return null;
            }
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            return target.IsEnum ? Enum.Parse(target, value.ToString()!) : Convert.ChangeType(value, target);
        }
    }
}

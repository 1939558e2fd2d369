// Stand-in for the maker's Talrenia.AspNetCore.Mvc.WebApiDataSourceRequest (not served by any
// registry): the JSON body of a grid read, turned into Kendo's DataSourceRequest.
using Kendo.Mvc;
using Kendo.Mvc.UI;

namespace Talrenia.AspNetCore.Mvc;

public class WebApiDataSourceRequest
{
    public int Page { get; set; } = 1;
    public int PageSize { get; set; }
    public List<SortDescriptor>? Sorts { get; set; }
    public List<FilterDescriptor>? Filters { get; set; }

    public DataSourceRequest ToDataSourceRequest() => new()
    {
        Page = Page,
        PageSize = PageSize,
        Sorts = Sorts?.ToList(),
        Filters = Filters?.ToList()
    };
}

/*
 * Response DTOs expose their Id through IHasIdProp. The paged wrapper cuts one page out of a list
 * already in memory and reports how many pages the whole list spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BuildingBlocks.Web;

public class DtoBaseResBffDto<TPk> : DtoBaseBffDto, IHasIdProp<TPk>
{
    public virtual TPk Id { get; set; }
    internal string Local { get; set; } = "en";
}
public class PagedDtoBaseResBffDto<TEntity, TPk> : DtoBaseBffDto
    where TEntity : DtoBaseResBffDto<TPk>, new()
{
   
    public int TotalPages { get; set; }
    public int PageIndex { get; set; } = 1;
    public int PageSize { get; set; }
    public required List<TEntity> Items { get; set; }

    private PagedDtoBaseResBffDto()
    {
    }

    public static PagedDtoBaseResBffDto<TEntity, TPk> Create(List<TEntity> source, string Local, int pageIndex = 1, int pageSize = 10)
    {
        var count = source.Count;
        // A non-positive page index or size is replaced by page 1 or size 10, which also keeps the
        // page-count division below from dividing by zero.
        if (pageIndex <= 0)
        {
            pageIndex = 1;
        }

        if (pageSize <= 0)
        {
            pageSize = 10;
        }

        var items = source.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToList();
        // The decimal division keeps the remainder for Ceiling, so 25 items at size 10 give 2.5,
        // rounded up to 3 pages, and page 3 holds items 21 to 25. An empty list gives 0 pages.
        var total = count / (decimal)pageSize;
        return new PagedDtoBaseResBffDto<TEntity, TPk>
        {
            TotalPages = (int)Math.Ceiling(total),
            PageSize = pageSize,
            PageIndex = pageIndex,
            Items = items,  
        };
    }
}
public interface IHasIdProp<TPk> 
{
    public TPk Id { get; set; }
}

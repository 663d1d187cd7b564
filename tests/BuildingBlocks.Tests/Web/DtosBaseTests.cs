/*
 * Checks that PagedDtoBaseResBffDto.Create slices 25 rows into pages and replaces zero page values
 * with defaults.
 */
using BuildingBlocks.Web;
using Xunit;

namespace BuildingBlocks.Tests.Web;

public class DtosBaseTests
{
    [Fact]
    public void Create_pages_a_list_and_falls_back_on_bad_page_values()
    {
        var rows = Enumerable.Range(1, 25).Select(i => new DtoBaseResBffDto<int> { Id = i }).ToList();

        // Page 3 of size 10 over 25 rows skips 20 rows, leaving a short last page of ids 21 to 25.
        var last = PagedDtoBaseResBffDto<DtoBaseResBffDto<int>, int>.Create(rows, "en", 3, 10);
        Assert.Equal((3, 10, 3), (last.TotalPages, last.PageSize, last.PageIndex));
        Assert.Equal([21, 22, 23, 24, 25], last.Items.Select(r => r.Id));

        // Zero index and size are expected to become page 1 and size 10, so the page count stays
        // 3.
        var fallback = PagedDtoBaseResBffDto<DtoBaseResBffDto<int>, int>.Create(rows, "en", 0, 0);
        Assert.Equal((1, 10, 3), (fallback.PageIndex, fallback.PageSize, fallback.TotalPages));
        Assert.Equal(1, fallback.Items[0].Id);
    }
}

// Stand-in for the OrchardCore CMS's pager: the requested page, the pager, and the shape factory whose
// New.Pager(pager) gives the pager shape, set by chained calls and rendered as the links of its pages.
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;

namespace OrchardCore.Navigation
{
    /// <summary>The page asked for in the query ("page"); none means the first.</summary>
    public class PagerParameters
    {
        public int? Page { get; set; }
    }

    public class Pager
    {
        public Pager(PagerParameters pagerParameters, int pageSize)
        {
            Page = Math.Max(pagerParameters.Page ?? 1, 1);
            PageSize = pageSize;
        }

        public int Page { get; }
        public int PageSize { get; }
    }
}

namespace OrchardCore.DisplayManagement
{
    /// <summary>Makes shapes; its callers use it as a dynamic object.</summary>
    public interface IShapeFactory
    {
    }

    public class ShapeFactory : IShapeFactory
    {
        public Task<PagerShape> Pager(Navigation.Pager pager) => Task.FromResult(new PagerShape(pager));
    }

    /// <summary>
    /// Links to each page of TotalItemCount items, PageSize a page; the current page is not a link. A link
    /// keeps the path and carries the route data values and "page" in its query. One page: nothing.
    /// </summary>
    public class PagerShape : IHtmlContent
    {
        private readonly Navigation.Pager pager;
        private int total;
        private string tagName = "ul", itemTagName = "li", classes = "", itemClasses = "";
        private Microsoft.AspNetCore.Routing.RouteData routeData = new();

        public PagerShape(Navigation.Pager pager) => this.pager = pager;

        public PagerShape TotalItemCount(int count) { total = count; return this; }
        public PagerShape TagName(string name) { tagName = name; return this; }
        public PagerShape ItemTagName(string name) { itemTagName = name; return this; }
        public PagerShape Classes(string names) { classes = names; return this; }
        public PagerShape ItemClasses(IEnumerable<string> names) { itemClasses = string.Join(" ", names); return this; }
        public PagerShape RouteData(Microsoft.AspNetCore.Routing.RouteData data) { routeData = data; return this; }

        public void WriteTo(TextWriter writer, HtmlEncoder encoder)
        {
            var pages = (total + pager.PageSize - 1) / pager.PageSize;
            if (pages < 2)
            {
                return;
            }

            writer.Write($"<{tagName} class=\"{encoder.Encode(classes)}\">");
            for (var page = 1; page <= pages; page++)
            {
                var values = routeData.Values.Where(x => x.Value != null && x.Key != "page")
                    .Select(x => KeyValuePair.Create(x.Key, x.Value.ToString()))
                    .Append(KeyValuePair.Create("page", page.ToString()));
                var text = page == pager.Page ? page.ToString() : $"<a href=\"{encoder.Encode(QueryString.Create(values).ToString())}\">{page}</a>";
                writer.Write($"<{itemTagName} class=\"{encoder.Encode(itemClasses)}\">{text}</{itemTagName}>");
            }

            writer.Write($"</{tagName}>");
        }
    }
}

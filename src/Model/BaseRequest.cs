/*
 * A generic paged request that carries a page size, a page index, string key-value filters and a
 * list of typed items.
 */
namespace Engine.Application.Model;

public class BaseRequest<T>
{
    public int PageItemCount { get; set; }
    public int PageIndex { get; set; }
    public Dictionary<string, string> Filter { get; set; }
    public List<T> Items {get;set;}
}

/*
 * Response envelopes: data or an error message, plus a paged list with its total count.
 */
namespace GALREVAN.Framework.ApiUtils.Responses;

public class ResponseObject<T>
{
    public T? Data { get; set; }
    public string? Message { get; set; }
}

public class ResponsePagination<T> : ResponseObject<List<T>>
{
    public int TotalCount { get; set; }
}

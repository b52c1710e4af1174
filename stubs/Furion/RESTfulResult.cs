// Stand-in for the Furion framework (not served): the result envelope of the engine's errors and of the server's answers.
namespace Furion.UnifyResult;

public class RESTfulResult<T>
{
    public int? StatusCode { get; set; }
    public T Data { get; set; }
    public bool Succeeded { get; set; }
    public object Errors { get; set; }
}

namespace Quadania.Common
{
    /// <summary>
    /// Members are numbered from zero in listed order, so reordering changes their stored values.
    /// </summary>
    public enum RestMethod
    {
        GET,    // The HttpMethod that represents a standard HTTP 'GET' request for retrieving a document.
        POST,   // The HttpMethod that represents a standard HTTP 'POST' request for creating a document.
        PUT,    // The HttpMethod that represents a standard HTTP 'PUT' request for updating a document.
        Get = GET,
        Post = POST
    }
}

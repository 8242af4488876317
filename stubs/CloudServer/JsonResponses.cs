// Stand-in for the SiriusCAD cloud web service, not the real service: JSON bodies as the Net clients read them.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace CloudServer
{
    /// <summary>
    /// Reads and writes bodies with Json.NET, property names exactly as the Am* classes declare them
    /// and enums as numbers; errors are answered as {"Message": "..."}.
    /// </summary>
    public static class JsonResponses
    {
        public static IResult Json(object value)
        {
            return Results.Text(JsonConvert.SerializeObject(value), "application/json", Encoding.UTF8);
        }

        public static IResult Error(int statusCode, string message)
        {
            return Results.Text(JsonConvert.SerializeObject(new { Message = message }), "application/json", Encoding.UTF8, statusCode);
        }

        public static async Task<T> ReadAsync<T>(HttpRequest request)
        {
            using (var reader = new StreamReader(request.Body, Encoding.UTF8))
            {
                string text = await reader.ReadToEndAsync().ConfigureAwait(false);
                T value = JsonConvert.DeserializeObject<T>(text);
                if (value == null)
                {
                    throw new StoreException(StatusCodes.Status400BadRequest, "The request body is empty");
                }
                return value;
            }
        }

        /// <summary>
        /// Runs a handler and turns store refusals and unreadable bodies into error answers.
        /// </summary>
        public static async Task<IResult> RunAsync(Func<Task<IResult>> handler)
        {
            try
            {
                return await handler().ConfigureAwait(false);
            }
            catch (StoreException ex)
            {
                return Error(ex.StatusCode, ex.Message);
            }
            catch (JsonException ex)
            {
                return Error(StatusCodes.Status400BadRequest, ex.Message);
            }
        }

        public static IResult Run(Func<IResult> handler)
        {
            try
            {
                return handler();
            }
            catch (StoreException ex)
            {
                return Error(ex.StatusCode, ex.Message);
            }
        }
    }
}

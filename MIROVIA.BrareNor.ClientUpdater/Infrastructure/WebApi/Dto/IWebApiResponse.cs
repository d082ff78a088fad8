/*
 * Lets web API response objects carry their HTTP response.
 */
using MIROVIA.BrareNor.SystemInformation.WebClient.DataModels;

namespace MIROVIA.BrareNor.ClientUpdater.Infrastructure.WebApi.Dto
{
    public interface IWebApiResponse
    {
        HttpResponse HttpResponse { get; set; }
    }
}

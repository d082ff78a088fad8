/*
 * Lets WebApiBase write the attempt number into any request parameter.
 */
namespace MIROVIA.BrareNor.SystemInformation.WebClient.DataModels
{
    public interface IRequestProperties
    {
        /// <summary>
        /// Queryの回数
        /// </summary>
        int QueryCount { get; set; }
    }
}

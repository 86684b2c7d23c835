/*
 * Enumerates request kinds, with a separate value for deleting a version.
 */
namespace Alteza.Api.Dam.Bynder.Models.AssetTracker
{
    public enum HttpMethod
    {
        Get = 0,
        Post = 1,
        Put = 2,
        Delete = 3,
        DeleteVersion = 4,
    }
}

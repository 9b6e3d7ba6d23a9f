/*
 * Builds absolute addresses for preview images and thumbnails served by the catalog API, starting
 * from the configured base address. The string-id form of GetImageUrl parses and checks the id,
 * then hands off to the numeric form. The numeric form appends only the query parameters that
 * carry a meaningful value. Thumbnails take just an optional maximum size.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;

using BrivoTra.Episerver.AdaptiveImages.Core;
using BrivoTra.Episerver.AdaptiveImages.Helpers;
using BrivoTra.Episerver.AdaptiveImages.Rendering;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus
{
    public class CumulusUrlBuilder : IAdaptiveImageUrlBuilder
    {
        public CumulusUrlBuilder(CumulusSettings settings)
        {
            // Settings are required because every address starts from their base address.
            if (settings == null)
                throw new ArgumentNullException("settings", "No Cumulus settings specified");

            Settings = settings;
        }

        public CumulusSettings Settings { get; protected set; }

        /// <summary>
        /// Get a URL for a given image in Cumulus
        /// </summary>
        /// <param name="catalog">The catalog in which the image is stored</param>
        /// <param name="id">The ID of the image for which to get the URL</param>
        /// <param name="size">Maximum bytes in size for the image</param>
        /// <param name="maxsize">Maximum height or width in pixels</param>
        /// <param name="width">Maximum width in pixels</param>
        /// <param name="height">Maximum height in pixels</param>
        /// <param name="left">If width or height is set, this defines the maximum number of pixels from the left edge of the image to crop to</param>
        /// <param name="top">If width or height is set, this defines the maximum number of pixels from the top edge of the image to crop to</param>
        /// <param name="format">The desired image format</param>
        /// <param name="quality">The desired image quality (if combined with other image parameters, the final size of the image will not be known)</param>
        /// <param name="cacheControl">The HTTP Cache control setting for the image</param>
        /// <returns>A string URL</returns>
        public string GetImageUrl(string catalog, string id, int? size = null, int? maxsize = null, int? width = null, int? height = null, int? left = null, int? top = null, string format = null, int? quality = null,
                                  string cacheControl = "clientdefault")
        {
            long numericalId;
            // Ids that do not parse as a long, such as "abc" or an empty string, stop here. Zero
            // and negative numbers pass and are rejected by the numeric overload.
            if (!long.TryParse(id, out numericalId))
                throw new ArgumentException("Image ID must be a positive number");

            if (string.IsNullOrWhiteSpace(catalog))
                throw new ArgumentNullException("catalog", "No catalog specified");

            // Forwards the default "clientdefault" cache setting, which the numeric overload
            // treats like null and omits.
            return GetImageUrl(catalog, numericalId, size, maxsize, width, height, left, top, format, quality, cacheControl);
        }

        /// <summary>
        /// Get a URL for a given image in Cumulus
        /// </summary>
        /// <param name="catalog">Identifier of the Cumulus catalog from where the image should be downloaded</param>
        /// <param name="id">The ID of the image for which to get the URL</param>
        /// <param name="size">Maximum bytes in size for the image</param>
        /// <param name="maxsize">Maximum height or width in pixels</param>
        /// <param name="width">Maximum width in pixels</param>
        /// <param name="height">Maximum height in pixels</param>
        /// <param name="left">If width or height is set, this defines the maximum number of pixels from the left edge of the image to crop to</param>
        /// <param name="top">If width or height is set, this defines the maximum number of pixels from the top edge of the image to crop to</param>
        /// <param name="format">The desired image format</param>
        /// <param name="quality">The desired image quality (if combined with other image parameters, the final size of the image will not be known)</param>
        /// <param name="cacheControl">The HTTP Cache control setting for the image</param>
        /// <returns></returns>
        public string GetImageUrl(string catalog, long id, int? size = null, int? maxsize = null, int? width = null, int? height = null, int? left = null, int? top = null, string format = null, int? quality = null,
                                  string cacheControl = null)
        {
            // Ids below 1 are rejected, so 0 and negative values never reach the address.
            if (id < 1)
                throw new ArgumentException("Expected ID to be a positive number", "id");
            if (string.IsNullOrWhiteSpace(catalog))
                throw new ArgumentNullException("catalog", "No catalog specified");

            // The base address is joined to the path with no separator added, and the catalog and
            // id are inserted as given.
            UriBuilder builder =
                new UriBuilder(
                    string.Format("{0}preview/image/{1}/{2}", Settings.ApiBaseAddress, catalog,
                                  id));

            // An empty parsed query collection is used because its ToString URL-encodes names and
            // values and joins them with ampersands in insertion order.
            NameValueCollection queryVariables = HttpUtility.ParseQueryString("");
            // Each size and crop value is added only when positive, so null, 0 and negative values
            // are left out.
            if (size.GetValueOrDefault() > 0)
                queryVariables.Add("size", size.ToString());
            if (maxsize.GetValueOrDefault() > 0)
                queryVariables.Add("maxsize", maxsize.ToString());
            if (width.GetValueOrDefault() > 0)
                queryVariables.Add("width", width.ToString());
            if (height.GetValueOrDefault() > 0)
                queryVariables.Add("height", height.ToString());
            if (left.GetValueOrDefault() > 0)
                queryVariables.Add("left", left.ToString());
            if (top.GetValueOrDefault() > 0)
                queryVariables.Add("top", top.ToString());
            if (!string.IsNullOrWhiteSpace(format))
                queryVariables.Add("format", format);
            // Unlike the size and crop values, quality is added whenever it has a value, including
            // 0 or a negative number.
            if (quality != null)
                queryVariables.Add("quality", quality.ToString());
            // "clientdefault" counts as no setting, so the parameter appears only for other
            // non-blank values.
            if (!string.IsNullOrWhiteSpace(cacheControl) && cacheControl != "clientdefault")
                queryVariables.Add("cachecontrol", cacheControl);

            // For example, catalog "Images", id 42, width 800 and format "jpg" give a path ending
            // in preview/image/Images/42 with the query width=800&format=jpg.
            builder.Query = queryVariables.ToString();

            // AbsoluteUri returns the escaped form, so a space in the catalog name comes out as
            // %20.
            return builder.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Get the URL for a thumbnail of an image.
        /// </summary>
        /// <remarks>Supply a maximum size to make the endpoint generate a thumbnail smaller than the default, 150px</remarks>
        /// <param name="catalog">Identifier of the Cumulus catalog from where the image should be downloaded</param>
        /// <param name="id">The ID of the image to get a thumbnail of</param>
        /// <param name="maxSize">The largest dimension (height or width) to generate the thumbnail with, default 150</param>
        /// <returns></returns>
        public string GetThumbnailUrl(string catalog, long id, int? maxSize = null)
        {
            // Unlike GetImageUrl, the id and catalog are not checked here; the path uses
            // preview/thumbnail with the same base address joining.
            UriBuilder builder =
                new UriBuilder(string.Format("{0}preview/thumbnail/{1}/{2}", Settings.ApiBaseAddress, catalog, id));
            
            // Only a positive size sets the query, for example maxsize=100; otherwise the address
            // has no query at all.
            if (maxSize != null && maxSize.Value > 0)
            {
                builder.Query = string.Format("maxsize={0}", maxSize.Value);
            }

            return builder.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Get an image with custom cropping/resizing etc from Cumulus in a single request
        /// </summary>
        /// <param name="settings">Settings for the images to use</param>
        /// <param name="catalog">Identifier of the Cumulus catalog from where the image should be downloaded</param>
        /// <returns></returns>
        public string GetImageUrl(ImageRenderSettings settings, string catalog)
        {
            throw new NotImplementedException("Not yet implemented as Cloudinary rendering is sufficient for first release");
        }

        /// <summary>
        /// Get an image with custom cropping/resizing etc from Cumulus in a single request
        /// </summary>
        /// <param name="settings">Settings for the images to use</param>
        /// <returns></returns>
        public string GetImageUrl(ImageRenderSettings settings)
        {
            return GetImageUrl(settings, null);
        }

    }
}

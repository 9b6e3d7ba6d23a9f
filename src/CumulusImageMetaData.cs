/*
 * Holds one catalog record's metadata as read from JSON, extending the shared image metadata with
 * catalog-specific fields. Several JSON names differ from the property names. The nested size,
 * rating and thumbnail objects map to small inner types, and the base Filename and Filesize are
 * derived from them.
 */
using System;

using Newtonsoft.Json;

using BrivoTra.Episerver.AdaptiveImages.Providers;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus
{
    public class CumulusImageMetaData : ImageMetaData
    {

        #region Properties

        public string AssetName { get; set; }

        public string RecordName { get; set; }

        public override string Filename
        {
            // Slashes in the record name become hyphens so the value works as a plain file name:
            // "photos/beach.jpg" gives "photos-beach.jpg". A null record name gives null.
            get { return RecordName?.Replace("/", "-"); }
        }

        public string Notes { get; set; }

        public string FileFormat { get; set; }

        public CumulusImageCategory[] Categories { get; set; }

        [JsonProperty("FileSize")]
        public Size FileSize { get; set; }

        public override long Filesize
        {
            // Reads the byte count from the nested size object, and gives 0 when the JSON had no
            // size.
            get { return FileSize?.Bytes ?? 0; }
        }

        [JsonProperty("Rating")]
        public Rating ImageRating { get; set; }

        /// <summary>
        /// Get the time when the image was last updated from the API.
        /// </summary>
        [JsonProperty("LastModified")]
        public DateTime ImageUpdated { get; set; }

        /// <summary>
        /// Get the time when the metadata was last updated from the API
        /// </summary>
        [JsonProperty("RecordModificationDate")]
        public DateTime MetaDataUpdated { get; set; }

        [JsonProperty("DynamicThumbnail")]
        public DynamicThumbnail ThumbnailData { get; set; }

        #endregion Properties

        #region Json datatypes

        /// <summary>
        /// Thumbnail sent inline with the record. When Data is not blank, the provider prefixes it
        /// as a base64 JPEG data URI for search results instead of requesting a thumbnail.
        /// </summary>
        public class DynamicThumbnail
        {
            [JsonProperty("width")]
            public long Width { get; set; }
            [JsonProperty("height")]
            public long Height { get; set; }
            [JsonProperty("bitsperpixel")]
            public int BitsPerPixel { get; set; }
            [JsonProperty("colormode")]
            public int ColorMode { get; set; }
            [JsonProperty("compression")]
            public int Compression { get; set; }
            [JsonProperty("data")]
            public string Data { get; set; }
        }

        public class Size
        {
            [JsonProperty("value")]
            public long Bytes { get; set; }
            [JsonProperty("displaystring")]
            public string HumanReadableSize { get; set; }
        }

        public class Rating
        {

            public string Id { get; set; }
            [JsonProperty("displaystring")]
            public string Name { get; set; }
        }

        #endregion Json datatypes

    }

}

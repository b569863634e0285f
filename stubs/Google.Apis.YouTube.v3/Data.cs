// Stand-in for the Google.Apis.YouTube.v3 package: the data classes (Google.Apis.YouTube.v3.Data)
// that the project reads and writes, with their JSON names as the YouTube Data API defines them.
using System;
using System.Collections.Generic;
using System.Globalization;
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.YouTube.v3.Data
{
    public class Channel : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("snippet")]
        public virtual ChannelSnippet Snippet { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    public class ChannelSnippet
    {
        [JsonProperty("title")]
        public virtual string Title { get; set; }

        [JsonProperty("description")]
        public virtual string Description { get; set; }
    }

    public class ChannelListResponse : IDirectResponseSchema
    {
        [JsonProperty("items")]
        public virtual IList<Channel> Items { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    public class Video : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("snippet")]
        public virtual VideoSnippet Snippet { get; set; }

        [JsonProperty("status")]
        public virtual VideoStatus Status { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    public class VideoSnippet
    {
        [JsonProperty("title")]
        public virtual string Title { get; set; }

        [JsonProperty("description")]
        public virtual string Description { get; set; }

        [JsonProperty("tags")]
        public virtual IList<string> Tags { get; set; }

        [JsonProperty("categoryId")]
        public virtual string CategoryId { get; set; }

        [JsonProperty("defaultLanguage")]
        public virtual string DefaultLanguage { get; set; }

        [JsonProperty("defaultAudioLanguage")]
        public virtual string DefaultAudioLanguage { get; set; }
    }

    public class VideoStatus
    {
        [JsonProperty("privacyStatus")]
        public virtual string PrivacyStatus { get; set; }

        [JsonProperty("uploadStatus")]
        public virtual string UploadStatus { get; set; }

        [JsonProperty("publishAt")]
        public virtual string PublishAtRaw { get; set; }

        /// <summary>PublishAtRaw as a point in time (RFC 3339 on the wire).</summary>
        [JsonIgnore]
        public virtual DateTimeOffset? PublishAtDateTimeOffset
        {
            get => string.IsNullOrEmpty(PublishAtRaw)
                ? null
                : DateTimeOffset.Parse(PublishAtRaw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            set => PublishAtRaw = value?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        [JsonProperty("selfDeclaredMadeForKids")]
        public virtual bool? SelfDeclaredMadeForKids { get; set; }

        [JsonProperty("containsSyntheticMedia")]
        public virtual bool? ContainsSyntheticMedia { get; set; }

        [JsonProperty("embeddable")]
        public virtual bool? Embeddable { get; set; }

        [JsonProperty("publicStatsViewable")]
        public virtual bool? PublicStatsViewable { get; set; }
    }

    public class ThumbnailSetResponse : IDirectResponseSchema
    {
        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    public class Caption : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("snippet")]
        public virtual CaptionSnippet Snippet { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    public class CaptionSnippet
    {
        [JsonProperty("videoId")]
        public virtual string VideoId { get; set; }

        [JsonProperty("language")]
        public virtual string Language { get; set; }

        [JsonProperty("name")]
        public virtual string Name { get; set; }
    }

    public class PlaylistItem : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("snippet")]
        public virtual PlaylistItemSnippet Snippet { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    public class PlaylistItemSnippet
    {
        [JsonProperty("playlistId")]
        public virtual string PlaylistId { get; set; }

        [JsonProperty("resourceId")]
        public virtual ResourceId ResourceId { get; set; }
    }

    public class ResourceId
    {
        [JsonProperty("kind")]
        public virtual string Kind { get; set; }

        [JsonProperty("videoId")]
        public virtual string VideoId { get; set; }
    }

    public class Playlist : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("snippet")]
        public virtual PlaylistSnippet Snippet { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    public class PlaylistSnippet
    {
        [JsonProperty("title")]
        public virtual string Title { get; set; }
    }

    public class PlaylistListResponse : IDirectResponseSchema
    {
        [JsonProperty("items")]
        public virtual IList<Playlist> Items { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    public class VideoCategory : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("snippet")]
        public virtual VideoCategorySnippet Snippet { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    public class VideoCategorySnippet
    {
        [JsonProperty("title")]
        public virtual string Title { get; set; }

        [JsonProperty("assignable")]
        public virtual bool? Assignable { get; set; }
    }

    public class VideoCategoryListResponse : IDirectResponseSchema
    {
        [JsonProperty("items")]
        public virtual IList<VideoCategory> Items { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }
}

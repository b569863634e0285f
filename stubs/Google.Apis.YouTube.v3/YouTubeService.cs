// Stand-in for the Google.Apis.YouTube.v3 package (YouTubeService), which no registry here serves.
// Only the members the project calls: the service, its scopes, Channels.List, Videos.Insert,
// Thumbnails.Set, Captions.Insert, PlaylistItems.Insert, Playlists.List and VideoCategories.List.
// Requests run through the real Google.Apis client library; the base address comes from
// BaseClientService.Initializer.BaseUri, so the service can be pointed at any server.
using System.Collections.Generic;
using Google.Apis.Services;

namespace Google.Apis.YouTube.v3
{
    /// <summary>The YouTube Data API v3 service.</summary>
    public class YouTubeService : BaseClientService
    {
        public const string Version = "v3";

        public YouTubeService() : this(new Initializer())
        {
        }

        public YouTubeService(Initializer initializer) : base(initializer)
        {
            Channels = new ChannelsResource(this);
            Videos = new VideosResource(this);
            Thumbnails = new ThumbnailsResource(this);
            Captions = new CaptionsResource(this);
            PlaylistItems = new PlaylistItemsResource(this);
            Playlists = new PlaylistsResource(this);
            VideoCategories = new VideoCategoriesResource(this);
            BaseUri = GetEffectiveUri(BaseUriOverride, "https://youtube.googleapis.com/");
            BatchUri = GetEffectiveUri(null, "https://youtube.googleapis.com/batch");
        }

        public override IList<string> Features => new string[0];

        public override string Name => "youtube";

        public override string BaseUri { get; }

        public override string BasePath => "";

        public override string BatchUri { get; }

        public override string BatchPath => "batch";

        /// <summary>OAuth 2.0 scopes used by the project.</summary>
        public class Scope
        {
            /// <summary>Manage your YouTube videos.</summary>
            public static string YoutubeUpload = "https://www.googleapis.com/auth/youtube.upload";

            /// <summary>See, edit, and permanently delete your YouTube videos, ratings, comments and captions.</summary>
            public static string YoutubeForceSsl = "https://www.googleapis.com/auth/youtube.force-ssl";
        }

        public virtual ChannelsResource Channels { get; }

        public virtual VideosResource Videos { get; }

        public virtual ThumbnailsResource Thumbnails { get; }

        public virtual CaptionsResource Captions { get; }

        public virtual PlaylistItemsResource PlaylistItems { get; }

        public virtual PlaylistsResource Playlists { get; }

        public virtual VideoCategoriesResource VideoCategories { get; }
    }
}

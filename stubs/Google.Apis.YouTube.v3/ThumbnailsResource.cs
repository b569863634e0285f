// Stand-in for the Google.Apis.YouTube.v3 package: the "thumbnails" resource, with only the set
// call (resumable media upload to upload/youtube/v3/thumbnails/set) that the project makes.
using System.IO;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util;
using Google.Apis.YouTube.v3.Data;

namespace Google.Apis.YouTube.v3
{
    public class ThumbnailsResource
    {
        private readonly IClientService service;

        public ThumbnailsResource(IClientService service)
        {
            this.service = service;
        }

        /// <summary>Uploads a custom thumbnail from stream and sets it for the video.</summary>
        public virtual SetMediaUpload Set(string videoId, Stream stream, string contentType)
            => new SetMediaUpload(service, videoId, stream, contentType);

        public class SetMediaUpload : ResumableUpload<string, ThumbnailSetResponse>
        {
            public SetMediaUpload(IClientService service, string videoId, Stream stream, string contentType)
                : base(service, string.Format("/{0}/{1}{2}", "upload", service.BasePath, "youtube/v3/thumbnails/set"), "POST", stream, contentType)
            {
                VideoId = videoId;
            }

            [RequestParameter("videoId", RequestParameterType.Query)]
            public virtual string VideoId { get; private set; }
        }
    }
}

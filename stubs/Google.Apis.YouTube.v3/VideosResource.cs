// Stand-in for the Google.Apis.YouTube.v3 package: the "videos" resource, with only the insert
// call (resumable media upload to upload/youtube/v3/videos) that the project makes.
using System.IO;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util;
using Google.Apis.YouTube.v3.Data;

namespace Google.Apis.YouTube.v3
{
    public class VideosResource
    {
        private readonly IClientService service;

        public VideosResource(IClientService service)
        {
            this.service = service;
        }

        /// <summary>Inserts a new video: the metadata in body and the media content from stream.</summary>
        public virtual InsertMediaUpload Insert(Video body, string part, Stream stream, string contentType)
            => new InsertMediaUpload(service, body, part, stream, contentType);

        public class InsertMediaUpload : ResumableUpload<Video, Video>
        {
            public InsertMediaUpload(IClientService service, Video body, string part, Stream stream, string contentType)
                : base(service, string.Format("/{0}/{1}{2}", "upload", service.BasePath, "youtube/v3/videos"), "POST", stream, contentType)
            {
                Part = part;
                Body = body;
            }

            [RequestParameter("part", RequestParameterType.Query)]
            public virtual string Part { get; private set; }

            [RequestParameter("notifySubscribers", RequestParameterType.Query)]
            public virtual bool? NotifySubscribers { get; set; }
        }
    }
}

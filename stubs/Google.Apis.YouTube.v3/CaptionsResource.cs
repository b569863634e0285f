// Stand-in for the Google.Apis.YouTube.v3 package: the "captions" resource, with only the insert
// call (resumable media upload to upload/youtube/v3/captions) that the project makes.
using System.IO;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util;
using Google.Apis.YouTube.v3.Data;

namespace Google.Apis.YouTube.v3
{
    public class CaptionsResource
    {
        private readonly IClientService service;

        public CaptionsResource(IClientService service)
        {
            this.service = service;
        }

        /// <summary>Inserts a new caption track: the metadata in body and the caption file from stream.</summary>
        public virtual InsertMediaUpload Insert(Caption body, string part, Stream stream, string contentType)
            => new InsertMediaUpload(service, body, part, stream, contentType);

        public class InsertMediaUpload : ResumableUpload<Caption, Caption>
        {
            public InsertMediaUpload(IClientService service, Caption body, string part, Stream stream, string contentType)
                : base(service, string.Format("/{0}/{1}{2}", "upload", service.BasePath, "youtube/v3/captions"), "POST", stream, contentType)
            {
                Part = part;
                Body = body;
            }

            [RequestParameter("part", RequestParameterType.Query)]
            public virtual string Part { get; private set; }
        }
    }
}

// Stand-in for the Google.Apis.YouTube.v3 package: the "playlistItems" resource, with only the
// insert call (POST youtube/v3/playlistItems) that the project makes.
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Google.Apis.YouTube.v3.Data;

namespace Google.Apis.YouTube.v3
{
    /// <summary>
    /// Only part is registered here; the real insert request also takes onBehalfOfContentOwner.
    /// </summary>
    public class PlaylistItemsResource
    {
        private readonly IClientService service;

        public PlaylistItemsResource(IClientService service)
        {
            this.service = service;
        }

        public virtual InsertRequest Insert(PlaylistItem body, string part) => new InsertRequest(service, body, part);

        /// <summary>Inserts a new resource into this collection.</summary>
        public class InsertRequest : ClientServiceRequest<PlaylistItem>
        {
            public InsertRequest(IClientService service, PlaylistItem body, string part) : base(service)
            {
                Body = body;
                Part = part;
                InitParameters();
            }

            [RequestParameter("part", RequestParameterType.Query)]
            public virtual string Part { get; private set; }

            private PlaylistItem Body { get; set; }

            protected override object GetBody() => Body;

            public override string MethodName => "insert";

            public override string HttpMethod => "POST";

            public override string RestPath => "youtube/v3/playlistItems";

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("part", new Google.Apis.Discovery.Parameter
                {
                    Name = "part",
                    IsRequired = true,
                    ParameterType = "query",
                });
            }
        }
    }
}

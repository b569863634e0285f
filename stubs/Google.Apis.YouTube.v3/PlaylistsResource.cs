// Stand-in for the Google.Apis.YouTube.v3 package: the "playlists" resource, with only the list
// call (GET youtube/v3/playlists) that the project makes.
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Google.Apis.YouTube.v3.Data;

namespace Google.Apis.YouTube.v3
{
    public class PlaylistsResource
    {
        private readonly IClientService service;

        public PlaylistsResource(IClientService service)
        {
            this.service = service;
        }

        public virtual ListRequest List(string part) => new ListRequest(service, part);

        /// <summary>Retrieves a list of resources, possibly filtered.</summary>
        public class ListRequest : ClientServiceRequest<PlaylistListResponse>
        {
            public ListRequest(IClientService service, string part) : base(service)
            {
                Part = part;
                InitParameters();
            }

            [RequestParameter("part", RequestParameterType.Query)]
            public virtual string Part { get; private set; }

            [RequestParameter("mine", RequestParameterType.Query)]
            public virtual bool? Mine { get; set; }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual long? MaxResults { get; set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "youtube/v3/playlists";

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("part", new Google.Apis.Discovery.Parameter
                {
                    Name = "part",
                    IsRequired = true,
                    ParameterType = "query",
                });
                RequestParameters.Add("mine", new Google.Apis.Discovery.Parameter
                {
                    Name = "mine",
                    IsRequired = false,
                    ParameterType = "query",
                });
                // No default or bounds here; the real maxResults defaults to 5 and accepts 0 to
                // 50.
                RequestParameters.Add("maxResults", new Google.Apis.Discovery.Parameter
                {
                    Name = "maxResults",
                    IsRequired = false,
                    ParameterType = "query",
                });
            }
        }
    }
}

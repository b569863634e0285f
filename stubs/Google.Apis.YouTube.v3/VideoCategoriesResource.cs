// Stand-in for the Google.Apis.YouTube.v3 package: the "videoCategories" resource, with only the
// list call (GET youtube/v3/videoCategories) that the project makes.
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Google.Apis.YouTube.v3.Data;

namespace Google.Apis.YouTube.v3
{
    public class VideoCategoriesResource
    {
        private readonly IClientService service;

        public VideoCategoriesResource(IClientService service)
        {
            this.service = service;
        }

        public virtual ListRequest List(string part) => new ListRequest(service, part);

        /// <summary>Retrieves a list of resources, possibly filtered.</summary>
        public class ListRequest : ClientServiceRequest<VideoCategoryListResponse>
        {
            /// <summary>
            /// Only part and regionCode are declared; the real list request also takes hl and id.
            /// </summary>
            public ListRequest(IClientService service, string part) : base(service)
            {
                Part = part;
                InitParameters();
            }

            [RequestParameter("part", RequestParameterType.Query)]
            public virtual string Part { get; private set; }

            [RequestParameter("regionCode", RequestParameterType.Query)]
            public virtual string RegionCode { get; set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "youtube/v3/videoCategories";

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("part", new Google.Apis.Discovery.Parameter
                {
                    Name = "part",
                    IsRequired = true,
                    ParameterType = "query",
                });
                RequestParameters.Add("regionCode", new Google.Apis.Discovery.Parameter
                {
                    Name = "regionCode",
                    IsRequired = false,
                    ParameterType = "query",
                });
            }
        }
    }
}

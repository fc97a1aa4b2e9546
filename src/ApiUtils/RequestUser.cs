using System;

namespace GALREVAN.Framework.ApiUtils {
    /// <summary>
    /// The caller of a request, as named by its token.
    /// </summary>
    public class RequestUser {
        public Guid UserId { get; set; }

        public string UserName { get; set; }

        public Guid ApplicationId { get; set; }
    }
}

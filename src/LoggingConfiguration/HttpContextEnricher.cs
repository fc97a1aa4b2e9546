/*
 * Adds HTTP request, user, client and response details as properties to each Serilog log event
 * written during a request, reading them from the current context through the injected accessor.
 * Most properties are added only if absent, so values already on the event take precedence;
 * clientId2 is added or replaced. When there is no current request, or the request has no host,
 * the event is left unchanged.
 */
using System;
using Microsoft.AspNetCore.Http;
using Serilog.Core;
using Serilog.Events;
using GALREVAN.Framework.ApiUtils;

namespace GALREVAN.Framework.LoggingConfiguration {
    /// <summary>
    /// An enricher to enrich with the request properties.
    /// </summary>
    public class HttpContextEnricher : ILogEventEnricher {
        public const string HttpResponseStatusCode = "HttpResponseStatusCode";

        private readonly IHttpContextAccessor _httpContextAccessor;

        public HttpContextEnricher(IHttpContextAccessor httpContextAccessor) {
            _httpContextAccessor = httpContextAccessor;
        }

        public virtual void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory) {
            if (logEvent == null) throw new ArgumentNullException(nameof(logEvent));
            // Outside a request, such as in background work, the accessor yields no context, so
            // the event passes through without request properties.
            if (_httpContextAccessor?.HttpContext?.Request == null) return;
            HttpRequest request = _httpContextAccessor.HttpContext.Request;
            if (request?.Host == null) return;
            HttpResponse response = _httpContextAccessor.HttpContext.Response;
            IHeaderDictionary headers = _httpContextAccessor.HttpContext.Request?.Headers;

            #region Request properties
            LogEventProperty hostProperty = new LogEventProperty("host", new ScalarValue(request.Host));
            logEvent.AddPropertyIfAbsent(hostProperty);

            LogEventProperty methodProperty = new LogEventProperty("method", new ScalarValue(request.Method));
            logEvent.AddPropertyIfAbsent(methodProperty);

            LogEventProperty pathProperty = new LogEventProperty("path", new ScalarValue(request.Path));
            logEvent.AddPropertyIfAbsent(pathProperty);

            LogEventProperty queryStringProperty = new LogEventProperty("queryString", new ScalarValue(request.QueryString));
            logEvent.AddPropertyIfAbsent(queryStringProperty);

            // applicationId starts as the empty-GUID text and can be overwritten, in order, by the
            // request user, the X-ApplicationId header and then the applicationId query value, so
            // the last source present wins. For example, if the user gives A, the header gives B
            // and there is no query value, B is logged.
            string applicationId = Guid.Empty.ToString();
            RequestUser requestUser = null;
            if (request != null) {
                try {
                    // Blocks on GetRequestInfo. Any exception, including one wrapped by the task,
                    // is caught so the event is still logged without user properties.
                    requestUser = request.GetRequestInfo().Result;
                    if (requestUser != null) {
                        LogEventProperty userIdProperty = new LogEventProperty("userId", new ScalarValue(requestUser.UserId));
                        logEvent.AddPropertyIfAbsent(userIdProperty);
                        LogEventProperty usernameProperty = new LogEventProperty("username", new ScalarValue(requestUser.UserName));
                        logEvent.AddPropertyIfAbsent(usernameProperty);
                        applicationId = requestUser.ApplicationId.ToString();
                    }
                } catch (Exception) {
                    // couldnt get the token info, ignore
                }
            }            
            if (headers != null && headers.ContainsKey("X-ApplicationId")) applicationId = headers["X-ApplicationId"];
            // The Count check skips the key lookup when the request has no query string.
            if (request.Query.Count > 0 && request.Query.ContainsKey("applicationId")) applicationId = request.Query["applicationId"];        
            LogEventProperty applicationIdProperty = new LogEventProperty("applicationId", new ScalarValue(applicationId));
            logEvent.AddPropertyIfAbsent(applicationIdProperty);
            #endregion

            #region Client properties
            // The remote IP is stored under clientId only if absent. It is stored again under
            // clientId2 through the factory with destructuring enabled, which overwrites any
            // existing value.
            LogEventProperty clientIpProperty = new LogEventProperty("clientId", new ScalarValue(request.HttpContext.Connection.RemoteIpAddress));
            logEvent.AddPropertyIfAbsent(clientIpProperty);
            logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("clientId2", request.HttpContext.Connection.RemoteIpAddress, true));
            #endregion

            #region Response properties
            // The status code is read when the event is written, so an event logged before the
            // handler sets a status records the value the response holds at that moment.
            int statusCode = response.StatusCode;
            LogEventProperty statusCodeProperty = new LogEventProperty(HttpResponseStatusCode, new ScalarValue(statusCode));
            logEvent.AddPropertyIfAbsent(statusCodeProperty);
            #endregion
        }
    }
}

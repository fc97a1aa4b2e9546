/*
 * Tests the HTTP-context enricher by building a real Serilog logger around it, with an accessor
 * that holds a hand-made context. Each test logs one event into an in-memory sink and reads back
 * that event's properties. The request helper fills every field the assertions read, so each test
 * changes only what it probes: the authorization header, the query string, an extra header or the
 * context itself.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using GALREVAN.Framework.LoggingConfiguration;
using Microsoft.AspNetCore.Http;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace GALREVAN.Framework.Tests {
    /// <summary>
    /// Collects every emitted event in arrival order, so tests can inspect the properties that
    /// enrichers attached.
    /// </summary>
    public class ListSink : ILogEventSink {
        public readonly List<LogEvent> Events = new List<LogEvent>();

        public void Emit(LogEvent logEvent) {
            Events.Add(logEvent);
        }
    }

    public class HttpContextEnricherTests {
        /// <summary>
        /// The ids are random for each run, so a match proves the value came from this token; the
        /// token has no signature, because the tests only need its claims to be readable.
        /// </summary>
        private static readonly string UserId = Guid.NewGuid().ToString();
        private static readonly string ApplicationId = Guid.NewGuid().ToString();
        private static readonly string Token = "Bearer " + new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(new JwtHeader(),
            new JwtPayload { { "userId", UserId }, { "username", "alice" }, { "applicationId", ApplicationId } }));

        /// <summary>
        /// Builds a fresh logger per call, logs one event with the given template and value, and
        /// returns its properties; index 0 assumes exactly one event. A null context stands for
        /// logging outside any request.
        /// </summary>
        private static IReadOnlyDictionary<string, LogEventPropertyValue> Enrich(HttpContext context, string template = "test", string value = null) {
            ListSink sink = new ListSink();
            new LoggerConfiguration().Enrich.With(new HttpContextEnricher(new HttpContextAccessor { HttpContext = context }))
                .WriteTo.Sink(sink).CreateLogger().Information(template, value);
            return sink.Events[0].Properties;
        }

        private static string Value(IReadOnlyDictionary<string, LogEventPropertyValue> properties, string name) {
            // A missing name throws KeyNotFoundException, and a property captured as anything but
            // a scalar fails the cast.
            return ((ScalarValue)properties[name]).Value.ToString();
        }

        private static DefaultHttpContext Request(string authorization) {
            DefaultHttpContext context = new DefaultHttpContext();
            context.Request.Host = new HostString("example.com");
            context.Request.Method = "POST";
            context.Request.Path = "/orders";
            context.Request.QueryString = new QueryString("?page=2");
            context.Request.Headers.Authorization = authorization;
            context.Connection.RemoteIpAddress = IPAddress.Loopback;
            // 201 differs from the default 200, so the status assertion proves that the value was
            // read from this context.
            context.Response.StatusCode = 201;
            return context;
        }

        [Fact]
        public void Enrich_DuringRequest_AddsRequestUserClientAndResponseProperties() {
            IReadOnlyDictionary<string, LogEventPropertyValue> properties = Enrich(Request(Token));

            Assert.Equal("example.com", Value(properties, "host"));
            Assert.Equal("POST", Value(properties, "method"));
            Assert.Equal("/orders", Value(properties, "path"));
            Assert.Equal("?page=2", Value(properties, "queryString"));
            Assert.Equal(UserId, Value(properties, "userId"));
            Assert.Equal("alice", Value(properties, "username"));
            Assert.Equal(ApplicationId, Value(properties, "applicationId"));
            Assert.Equal("127.0.0.1", Value(properties, "clientId"));
            // For clientId2 only presence is asserted, not a value.
            Assert.Contains("clientId2", properties.Keys);
            Assert.Equal("201", Value(properties, HttpContextEnricher.HttpResponseStatusCode));
        }

        [Fact]
        public void Enrich_ApplicationId_QueryBeatsHeaderBeatsToken() {
            DefaultHttpContext context = Request(Token);
            context.Request.Headers["X-ApplicationId"] = "header";
            // With no applicationId in the query, the header value beats the token's claim.
            Assert.Equal("header", Value(Enrich(context), "applicationId"));

            // The header stays set, so the query parameter has to beat it.
            context.Request.QueryString = new QueryString("?applicationId=query");
            Assert.Equal("query", Value(Enrich(context), "applicationId"));
        }

        [Fact]
        public void Enrich_NoOrUnreadableToken_LeavesUserOffAndApplicationIdEmpty() {
            // A missing header and a bearer value that isn't a JWT must both leave the user
            // properties off, while applicationId is still written as the empty Guid.
            foreach (string authorization in new[] { null, "Bearer not-a-token" }) {
                IReadOnlyDictionary<string, LogEventPropertyValue> properties = Enrich(Request(authorization));

                Assert.DoesNotContain("userId", properties.Keys);
                Assert.DoesNotContain("username", properties.Keys);
                Assert.Equal(Guid.Empty.ToString(), Value(properties, "applicationId"));
            }
        }

        [Fact]
        public void Enrich_OutsideRequestAddsNothing_AndExplicitPropertyKeepsItsValue() {
            // Without a context no property is added at all.
            Assert.Empty(Enrich(null));
            // A property bound from the message template keeps its value, so the enricher's
            // request method doesn't overwrite "mine".
            Assert.Equal("mine", Value(Enrich(Request(null), "{method}", "mine"), "method"));
        }
    }
}

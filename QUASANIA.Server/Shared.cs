/*
 * Static helpers for Nancy's request pipeline. BeforeRequest first logs the request, then compares
 * its Authorization header with the configured value: null lets the request go on, while a 401
 * response ends it. LogError writes an exception to the log and supplies no response of its own.
 * LogRequest logs the method, the URL and a JSON body with any Password value masked, then rewinds
 * the body so it can still be read afterwards.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using NLog;
using Nancy;
using Nancy.Json;
using Newtonsoft.Json;

namespace QUASANIA.Server
{
    public class Shared
    {
        public static Response BeforeRequest(NancyContext ctx, Logger logger)
        {
            LogRequest(ctx, logger);

            // Check the Authorization header
            string authorization = ctx.Request.Headers["Authorization"].FirstOrDefault();

            // This comes from the config file's appSettings, not from
            // Settings.Default.Authorization.
            string expectedAuthorization = System.Configuration.ConfigurationManager.AppSettings["Authorization"];
            if (expectedAuthorization == null)
            {
                logger.Error("AppSettings in server.config contains no 'Authorization'. Auth will allways fail!!!");
            }
            // This is an exact, case-sensitive match, so a missing header or a missing setting
            // always rejects the request.
            if (authorization != null && expectedAuthorization != null && authorization == expectedAuthorization)
            {
                logger.Debug("Request authorized");
                return null;
            }

            // The Authorization header is left out, matched case-insensitively, so the submitted
            // credential never reaches the log.
            string json = new JavaScriptSerializer().Serialize(ctx.Request.Headers
                .Where(header => !String.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(header => header.Key, header => header.Value));
            logger.Error("Received an unauthorized request from '" + ctx.Request.UserHostAddress + "'. " +
                         "Invalid Authorization header. All headers: '" + json + "')");
            // The status code converts implicitly into a Response, which ends the pipeline with
            // 401.
            return HttpStatusCode.Unauthorized;
        }

        public static Response LogError(NancyContext ctx, Exception ex, Logger logger)
        {
            logger.Error(ex);
            return null;
        }

        private static Response LogRequest(NancyContext ctx, Logger logger)
        {
            try
            {
                // logging the request
                string body = new StreamReader(ctx.Request.Body).ReadToEnd();
                // The body is rewound because reading it left the stream at its end, and later
                // readers would otherwise see nothing.
                ctx.Request.Body.Position = 0;

                if (String.IsNullOrEmpty(body))
                {
                    logger.Info($"{ctx.Request.Method} {ctx.Request.Url}");
                    return null;
                }

                // For example, {"User":"a","Password":"x"} is logged as
                // {"User":"a","Password":"***"}.
                dynamic obj = JsonConvert.DeserializeObject(body);
                try
                {
                    obj.Password = "***";
                }
                catch (Exception)
                {
                    // There is no password
                }
                logger.Info($"{ctx.Request.Method} {ctx.Request.Url} {JsonConvert.SerializeObject(obj)}");
            }
            catch (Exception)
            {
                // A body that is not valid JSON lands here and is logged without its content.
                logger.Info($"{ctx.Request.Method} {ctx.Request.Url}");
                return null;
            }
            return null;
        }
    }
}

/*
 * Builds "migration requests" and posts them to GtOnline's internal organization endpoint. Each
 * public helper fills one typed parameter object and passes it to MigrateWithGuard.
 * MigrateWithGuard skips the call when no GtOnline URL is configured or when the request reports
 * itself invalid, and otherwise calls SendMigrationRequest. SendMigrationRequest wraps the
 * parameters in a JSON:API document of type "migration-request", tagged with the request's type
 * string, and posts it with the internal permanent token. Any exception on this path is logged and
 * swallowed, so a failed migration never reaches the caller, and the server's response is
 * discarded.
 */
using System;
using Newtonsoft.Json;

namespace Soldebex.GT.GtOnline
{
    public class MigrationRequest
    {
        /// <summary>
        /// Config must not be null here because it is dereferenced right away, unlike the helpers,
        /// which default it. The organizationId goes into the route, and the token comes from the
        /// same config. The request object sits both in the "parameters" attribute and, through
        /// RequestType(), in "requestType".
        /// </summary>
        public static JsonApi<MigrationRequestAttributes<T>> SendMigrationRequest<T>(T request, GTEnvConfig.CGtOnline config) where T : MigtationRequestParams
        {
            var reqParams = new HttpParams
            {
                Route = string.Format("/api/internal/organization/{0}/migration_request", config.organizationId),
                Token = config.internalPermanentAccessToken,
            };
            var data = new JsonApi<MigrationRequestAttributes<T>>
            {
                data = new JsonApi<MigrationRequestAttributes<T>>.Data
                {
                    type = "migration-request",
                    attributes = new MigrationRequestAttributes<T>
                    {
                        requestType = request.RequestType(),
                        parameters = request
                    },
                },
            };
            // Returns the deserialized response, but MigrateWithGuard ignores it, so only
            // exceptions (for example a non-success status) affect the outcome.
            return HttpUtils.Post<MigrationRequestAttributes<T>>(reqParams, data, config);

        }

        /// <summary>
        /// A null array makes IsValid throw when it is evaluated. Because of short-circuiting, a
        /// null notificationIds matters only when answersIds is empty. Either way the exception is
        /// caught and logged by MigrateWithGuard.
        /// </summary>
        public static void MigrateNewReply(long[] answersIds, long[] notificationIds, GTEnvConfig.CGtOnline config = null)
        {
            MigrateWithGuard(new MigrationRequestNewReply
            {
                qstReponseQansIds = answersIds,
                notificationNtfIds = notificationIds
            }, config);
        }

        public static void MigrateNewValidation(long[] answersIds, long[] notificationIds, GTEnvConfig.CGtOnline config = null)
        {
            MigrateWithGuard(new MigrationRequestNewValidation
            {
                qstReponseQansIds = answersIds,
                notificationNtfIds = notificationIds
            }, config);
        }

        public static void MigrateNewPublication(long campagneLanceId, long[] emailIds, long[] notificationIds, long[] qstEnvoyeIds, GTEnvConfig.CGtOnline config = null)
        {
            MigrateWithGuard(new MigrationRequestNewPublication
            {
                campagneLanceCsntId = campagneLanceId,
                emailEmlIds = emailIds,
                notificationNtfIds = notificationIds,
                qstEnvoyeQsntIds = qstEnvoyeIds
            }, config);
        }

        public static void MigrateEditReplyComment(long qstReponseQansId, GTEnvConfig.CGtOnline config = null)
        {
            MigrateWithGuard(new MigrationRequestEditReplyComments
            {
                qstReponseQansId = qstReponseQansId
            }, config);
        }

        /// <summary>
        /// A null passwordIds becomes an empty array, so the serialized request always has an array
        /// there and never null.
        /// </summary>
        public static void MigrateNewUsers(long[] userUsrIds, long[] passwordIds = null, GTEnvConfig.CGtOnline config = null)
        {
            if (passwordIds == null) passwordIds = new long[] { };
            MigrateWithGuard(new MigrationRequestNewUsers
            {
                userUsrIds = userUsrIds,
                passwordIds = passwordIds
            }, config);
        }

        public static void MigrationNewIntegration(long[] qstReponseQansIds, GTEnvConfig.CGtOnline config = null)
        {
            MigrateWithGuard(new MigrationRequestNewIntegration
            {
                qstReponseQansIds = qstReponseQansIds,
            }, config);
        }

        public static void MigrateNewProject(long projectPjtId, GTEnvConfig.CGtOnline config = null)
        {
            MigrateWithGuard(new MigrationRequestNewProject
            {
                projectPjtId = projectPjtId
            }, config);
        }

        public static void MigrationNewAction(long actionActId, GTEnvConfig.CGtOnline config = null)
        {
            MigrateWithGuard(new MigrationRequestNewAction
            {
                actionActId = actionActId
            }, config);
        }

        public static void MigrationNewFollowUp(long[] emailIds, long[] notificationIds, GTEnvConfig.CGtOnline config = null)
        {
            MigrateWithGuard(new MigrationRequestNewFollowUp
            {
                emailEmlIds = emailIds,
                notificationNtfIds = notificationIds
            }, config);
        }
        /// <summary>
        /// isRestitution chooses between the two campaign type strings: true gives "RESTITUTION"
        /// and false gives "COLLECT".
        /// </summary>
        public static void MigrationDeletePublication(long modelId, DateTime statementAt, bool isRestitution, GTEnvConfig.CGtOnline config = null)
        {
            MigrateWithGuard(new MigrationRequestDeletePublication
            {
                campaingType = isRestitution ? "RESTITUTION" : "COLLECT",
                modeleMdlId = modelId,
                statementAt = statementAt
            }, config);
        }

        public static void MigrationDeleteUser(long userUsrId, GTEnvConfig.CGtOnline config = null)
        {
            MigrateWithGuard(new MigrationRequestDeleteUser
            {
                userUsrId = userUsrId
            }, config);
        }

        public static void MigrationDeleteValidation(long[] qstReponseQansIds, GTEnvConfig.CGtOnline config = null)
        {
            MigrateWithGuard(new MigrationRequestDeleteValidation
            {
                qstReponseQansIds = qstReponseQansIds
            }, config);
        }



        /// <summary>
        /// Runs these checks in order: resolve the config, check that a URL is configured, validate
        /// the request, then send it. Because the guard catches everything, callers can invoke the
        /// helpers without a try block.
        /// </summary>
        public static void MigrateWithGuard<T>(T request, GTEnvConfig.CGtOnline config = null) where T : MigtationRequestParams
        {
            if (config == null) config = GTEnvironment.Instance.Config.GtOnline;
            // An empty or missing gtOnlineUrl means GtOnline is not configured. That case is
            // logged at Info and is not an error.
            if (string.IsNullOrEmpty(config.gtOnlineUrl))
            {
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "No GtOnline configured, skipping migration");
                return;
            }
            // The try covers IsValid as well as the HTTP call, so exceptions thrown during
            // validation are logged in the same way.
            try
            {
                if (!request.IsValid())
                {
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "Invalid migration request, request not sent");
                    return;
                }
                SendMigrationRequest<T>(request, config);

            }
            catch (Exception e)
            {
                // The log entry carries the request type, the exception type, the message and the
                // stack trace. Nothing is rethrown.
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, "MigrationRequest {0} exception: {1}: {2}\n{3}",
                    request.RequestType(), e.GetType().ToString(), e.Message, e.StackTrace);
            }
        }
    }

    /// <summary>
    /// Parameter required by GtOnline when receiving a migration request
    /// </summary>
    public abstract class MigtationRequestParams
    {
        /// <summary>
        /// The returned string is sent as "requestType", and the server uses it to tell requests
        /// apart.
        /// </summary>
        public abstract string RequestType();

        /// <summary>
        /// Defaults to false, so a subclass that does not override IsValid is never sent.
        /// </summary>
        public virtual bool IsValid() { return false; }
    }

    /// <summary>
    /// Shared base for requests that carry reply ids and notification ids. The JsonProperty names
    /// set the hyphenated keys that appear in the JSON.
    /// </summary>
    public abstract class MigrationRequestReplyAndNotification : MigtationRequestParams
    {
        [JsonProperty("qst-reponse-qans-ids")]
        public long[] qstReponseQansIds;
        [JsonProperty("notification-ntf-ids")]
        public long[] notificationNtfIds;

        public override bool IsValid()
        {
            // Valid when at least one list is non-empty. For example, answers [] with
            // notifications [5] is valid, while both empty is rejected and logged as invalid.
            return qstReponseQansIds.Length > 0 || notificationNtfIds.Length > 0;
        }
    }

    public class MigrationRequestNewReply : MigrationRequestReplyAndNotification
    {
        public override string RequestType()
        {
            // Type string sent to GtOnline for new replies.
            return "NEW_REPLY";
        }
    }

    public class MigrationRequestNewValidation : MigrationRequestReplyAndNotification
    {
        public override string RequestType()
        {
            // Type string sent to GtOnline for new validations.
            return "NEW_VALIDATION";
        }
    }
}

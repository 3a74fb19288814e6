/*
 * Defines value types that Newtonsoft.Json maps to and from an API envelope: a data object
 * carrying a type, an optional id and generically typed attributes, or an error with title, detail
 * and a source pointer. The attribute payloads describe a user profile and a migration request
 * with generic parameters. A route and token pair is held separately.
 */
using System;
using Newtonsoft.Json;

namespace Soldebex.GT.GtOnline
{
    public struct JsonApi<T>
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Data data;

        /// <summary>
        /// Nullable, so a missing error reads as null and a null error is left out when
        /// serializing.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Error? error;

        public struct Data {
            public string type;
            /// <summary>
            /// A null id is left out of the serialized JSON.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string id;
            public T attributes;
        }
    }

    public struct MaterializedUserProfileAttributes {
        /// <summary>
        /// JsonProperty maps each field to a hyphenated JSON key.
        /// </summary>
        [JsonProperty("account-id")]
        public string accountId;
        [JsonProperty("email")]
        public string email;
        [JsonProperty("created-at")]
        public DateTime createdAt;
        [JsonProperty("updated-at")]
        public DateTime updatedAt;
        [JsonProperty("first-name")]
        public string firstName;
        [JsonProperty("last-name")]
        public string lastName;
        [JsonProperty("user-profile-id")]
        public string userProfileId;
    }

    public struct MigrationRequestAttributes<T>
    {
        [JsonProperty("request-type")]
        public string requestType;
        [JsonProperty("parameters")]
        public T parameters;
    }

    public struct Error {
        public string title;
        public string detail;
        public ErrorSource source;
    }

    public struct ErrorSource {
        public string pointer;
    }

    public struct HttpParams
    {
        public string Route;
        public string Token;
    }
}

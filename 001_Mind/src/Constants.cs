/*
 * Holds the REST server settings. RestUrl takes the MIND_REST_URL environment variable if it is
 * set, and otherwise joins the scheme, host and optional port.
 */
namespace Mind
{
    class Constants
    {
        public static string ResIpv4 = "app-server.example";
        public static short? RestPort = 8000;
        public static string RestHttp = "http";
        /// <summary>
        /// Static fields initialize in text order, so this line must stay below the fields it
        /// reads. With RestPort 8000 the suffix is ":8000", and a null RestPort drops the port.
        /// </summary>
        public static string RestUrl = System.Environment.GetEnvironmentVariable("MIND_REST_URL") ?? $"{RestHttp}://{ResIpv4}{(RestPort.HasValue? ":"+RestPort : "")}";
    }
}

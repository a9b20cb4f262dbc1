namespace Mind
{
    class Constants
    {
        public static string ResIpv4 = "app-server.example";
        public static short? RestPort = 8000;
        public static string RestHttp = "http";
        public static string RestUrl = $"{RestHttp}://{ResIpv4}{(RestPort.HasValue? ":"+RestPort : "")}";
    }
}

using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Distribution
{
    /// <summary>
    /// shared constants and endpoint urls for clipstead
    /// </summary>
    public static class ServerEndpoints
    {
        public const string ProductPathSegment = "clipstead";

        /// <summary>
        /// update sources, primary (pretty) and fallback (standard layout)
        /// ZW_UPDATE_BASIS overrides everything
        /// </summary>
        public static string[] UpdateQuellen
        {
            // env var is reread on each access and a fresh array is returned every time
            get
            {
                string dev = Environment.GetEnvironmentVariable("ZW_UPDATE_BASIS");
                if (!string.IsNullOrEmpty(dev)) return new[] { dev.TrimEnd('/') + "/" };
                return new[]
                {
                    "https://updates.example/clipstead/",
                    "https://mirror.example/updates/clipstead/",
                };
            }
        }

        /// <summary>
        /// license server endpoints, primary first, then fallback
        /// </summary>
        public static readonly string[] LicenseServers = new[]
        {
            "https://license.example/",
            "https://mirror.example/license/",
        };
    }
}

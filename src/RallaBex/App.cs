using System;
using RallaBex.Helpers;

namespace RallaBex
{
    public static class App
    {
        // The API address comes from the environment when it is set, as Xamarin apps take settings.
        public static void Initialize()
        {
            string api_base = Environment.GetEnvironmentVariable("API_BASE_URL");
            if (!string.IsNullOrEmpty(api_base))
            {
                WebApi.base_url = api_base;
            }
            WebApi.init();
        }
    }
}

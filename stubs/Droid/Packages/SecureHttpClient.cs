// Stand-in for the SecureHttpClient package: its handler (certificate pinning, which the app does
// not configure) is an ordinary HttpClientHandler.
using System.Net.Http;

namespace SecureHttpClient {
	public class SecureHttpClientHandler : HttpClientHandler {
	}
}

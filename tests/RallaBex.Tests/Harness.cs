/*
 * Tests run against two child processes. Backend starts the node server on free ports, learns its
 * API and RPC addresses from its first output lines, and offers helpers that post JSON-RPC calls
 * and read API replies. Device starts Device.dll with a data folder and the backend's API address,
 * writes scripts to its input and collects every output line. A Backend must exist before a
 * Device, since the Device takes its ApiBase. The assembly attribute makes the tests run one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RallaBex.Tests
{
	// The backend replacement (node stubs/backend/server.js) on free ports, with its own outbox.
	public sealed class Backend : IDisposable {
		/// <summary>
		/// Searches upward from the test binaries for stubs/backend/server.js. Reaching the
		/// filesystem root without a match leaves dir null and throws.
		/// </summary>
		public static readonly string Root = FindRoot();
		readonly Process proc;
		public readonly string ApiBase, RpcUrl, Outbox;
		static readonly HttpClient http = new HttpClient();

		public Backend() {
			Outbox = Directory.CreateTempSubdirectory("outbox").FullName;
			var psi = new ProcessStartInfo("node", Path.Combine(Root, "stubs", "backend", "server.js")) { RedirectStandardOutput = true, RedirectStandardError = true };
			psi.Environment["PORT"] = "0";
			psi.Environment["RPC_PORT"] = "0";
			psi.Environment["OUTBOX"] = Outbox;
			proc = Process.Start(psi);
			// The error lines are read and dropped so the server never stalls writing to a full
			// pipe.
			proc.ErrorDataReceived += (s, e) => { };
			proc.BeginErrorReadLine();
			// The deadline is checked only after a line arrives. 13 and 8 are the lengths of the
			// "API_BASE_URL=" and "RPC_URL=" prefixes.
			var deadline = DateTime.Now.AddSeconds(120);
			while (ApiBase == null || RpcUrl == null) {
				string line = proc.StandardOutput.ReadLine();
				if (line == null || DateTime.Now > deadline) throw new Exception("backend did not start");
				if (line.StartsWith("API_BASE_URL=")) ApiBase = line.Substring(13);
				if (line.StartsWith("RPC_URL=")) RpcUrl = line.Substring(8);
			}
			// Once both addresses are known, the rest of the output is drained in the background
			// for the same reason as the error stream.
			proc.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
		}

		static string FindRoot() {
			var dir = new DirectoryInfo(AppContext.BaseDirectory);
			while (!File.Exists(Path.Combine(dir.FullName, "stubs", "backend", "server.js"))) dir = dir.Parent;
			return dir.FullName;
		}

		public JsonElement Rpc(string method, params object[] args) {
			string body = JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, method, @params = args });
			string res = http.PostAsync(RpcUrl, new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
			// Only "result" is returned; a reply without it throws from GetProperty.
			return JsonDocument.Parse(res).RootElement.GetProperty("result");
		}

		// An outside wallet's deposit: ether from the node's first account.
		public void SendEther(string to, string wei_hex) {
			string from = Rpc("eth_accounts")[0].GetString();
			Rpc("eth_sendTransaction", new Dictionary<string, string> { ["from"] = from, ["to"] = to, ["value"] = wei_hex });
		}

		// The token's owner (the node's first account) sends xKN: transfer(to, value) by hand-made call data.
		public void SendTokens(string to, string value_hex) {
			string owner = Rpc("eth_accounts")[0].GetString();
			// The call data is the four-byte selector, then the address without "0x" and the
			// value, each left-padded to 64 hex digits (32 bytes). value_hex must come without
			// "0x", since it is padded as it stands.
			string data = "0xa9059cbb" + to.Substring(2).PadLeft(64, '0') + value_hex.PadLeft(64, '0');
			Rpc("eth_sendTransaction", new Dictionary<string, string> { ["from"] = owner, ["to"] = TokenContract, ["data"] = data });
		}

		public string TokenContract => Api("talnetra_get_settings.php?hass=%3Cadmin-hash%3E").GetProperty("settings").GetProperty("talnetra_contract").GetString();

		public string Get(string url) => http.GetStringAsync(url).Result;

		public JsonElement Api(string query) => JsonDocument.Parse(Get(ApiBase + query)).RootElement;

		public void Dispose() {
			// Kill(true) ends the whole process tree. It throws InvalidOperationException if the
			// process has already exited.
			try { proc.Kill(true); } catch (InvalidOperationException) { }
			proc.Dispose();
		}
	}

	// The stand-in phone as a process: command lines in, the printed lines out. Each chunk of
	// commands given to Run ends with a wait, whose answer marks the chunk as done.
	public sealed class Device : IDisposable {
		readonly Process proc;
		readonly StringBuilder output = new StringBuilder();

		public Device(Backend backend, string data, params string[] args) {
			var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Device.dll"));
			psi.ArgumentList.Add("--data");
			psi.ArgumentList.Add(data);
			foreach (string a in args) psi.ArgumentList.Add(a);
			psi.Environment["API_BASE_URL"] = backend.ApiBase;
			proc = Process.Start(psi);
			proc.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
			proc.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine("[stderr] " + e.Data); };
			proc.BeginOutputReadLine();
			proc.BeginErrorReadLine();
		}

		public string Output { get { lock (output) return output.ToString(); } }

		public string Run(string script) {
			// Counts script lines that start with "wait ". Each should yield one output line
			// starting with "[wait] ".
			int waits = Regex.Matches(script, @"^wait ", RegexOptions.Multiline).Count;
			// Only output after this point is searched, so answers from earlier chunks don't
			// count.
			int from = Output.Length;
			proc.StandardInput.Write(script.Trim() + "\n");
			proc.StandardInput.Flush();
			// Allows 90 seconds per wait. A script with no waits gets a deadline of now and
			// returns almost at once.
			var deadline = DateTime.Now.AddSeconds(90 * waits);
			while (DateTime.Now < deadline && !proc.HasExited && Regex.Matches(Output.Substring(from), @"^\[wait\] ", RegexOptions.Multiline).Count < waits) Thread.Sleep(50);
			// Returns all output since the start, not just this chunk's.
			return Output;
		}

		public void Dispose() {
			// Sends quit, then allows 20 seconds before killing. The IOException covers a process
			// whose input is already gone.
			try { proc.StandardInput.WriteLine("quit"); proc.StandardInput.Close(); } catch (IOException) { }
			if (!proc.WaitForExit(20000)) proc.Kill(true);
			proc.Dispose();
		}

		/// <summary>
		/// Each call gives a new, empty folder. Reusing one folder across sessions keeps the
		/// phone's data between them.
		/// </summary>
		public static string NewData() => Directory.CreateTempSubdirectory("device").FullName;

		// A whole session: starts the phone, runs the script, quits.
		public static string Run(Backend backend, string data, string script, params string[] args) {
			// Disposal at the end of the method sends quit, ending the session.
			using var device = new Device(backend, data, args);
			return device.Run(script);
		}
	}
}

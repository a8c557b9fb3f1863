/*
 * End-to-end test: it starts the Peers stub as an API serving a temp folder and writes master
 * settings that point one provider at it. It then runs Master with a good URL and a missing URL on
 * stdin and closes stdin. The test expects exactly one JSON transcript line, one failure line and
 * an exit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

using WhisperCli;
using WhisperCli.Master;
using WhisperCli.Master.Providers;

namespace Master.Tests
{
	public class MasterProcessTests
	{
		/// <summary>
		/// Binding port 0 makes the OS pick an unused port; the listener is stopped at once so the
		/// caller can bind that port.
		/// </summary>
		internal static int FreePort()
		{
			var probe					= new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port					= ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}
		
		static Process Start(params string[] arguments)
		{
			// Stderr is drained without a handler so trace output cannot fill the pipe and stall
			// the child.
			var info					= new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			// arguments[0] is an assembly beside the test binaries, run through dotnet; the
			// remaining arguments pass through unchanged.
			info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, arguments[0]));
			arguments[1..].ToList().ForEach(info.ArgumentList.Add);
			
			var process					= Process.Start(info)!;
			process.BeginErrorReadLine();
			return process;
		}
		
		[Fact]
		public async Task MasterPrintsEachTranscriptOrFailureAndExits()
		{
			var folder					= Directory.CreateTempSubdirectory().FullName;
			File.WriteAllText(Path.Combine(folder, "good.txt"), "hello world\nsecond line here\n");
			
			var port					= FreePort();
			var api						= $"http://localhost:{port}";
			using var peers				= Start("Peers.dll", "api", $"{port}", folder);
			peers.BeginOutputReadLine();
			
			try
			{
				using var http			= new HttpClient();
				
				// Polls up to 100 times, 200 ms apart (about 20 s), until the API serves good.txt;
				// ContinueWith turns a failed request into false instead of an exception.
				for(var i = 0; i < 100 && !await http.GetAsync($"{api}/good.txt").ContinueWith(get => get.IsCompletedSuccessfully); i++)
				{
					await Task.Delay(200);
				}
				
				var settings			= Path.Combine(folder, "master.json");
				File.WriteAllText(settings, JsonSerializer.Serialize(new MasterSettings
				{
					Port				= FreePort(),
					Providers			= [new OpenAIConfig { ApiUrl = $"{api}/v1/audio/transcriptions", Model = "whisper-1", Language = "en", TimestamperUrl = $"{api}/timestamper" }],
				}));
				
				using var master		= Start("Master.dll", settings);
				master.StandardInput.WriteLine($"{api}/good.txt");
				master.StandardInput.WriteLine($"{api}/missing.txt");
				// Closing stdin ends Master's read loop, so it exits once both lines are printed.
				master.StandardInput.Close();
				
				var lines				= (await master.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(60))).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
				Assert.True(master.WaitForExit(10000));
				Assert.Equal(2, lines.Length);
				Assert.Contains($"failed {api}/missing.txt", lines);
				
				var transcript			= JsonSerializer.Deserialize<Transcript>(lines.Single(line => line.StartsWith('{')))!;
				Assert.Equal($"{api}/good.txt", transcript.Url);
				Assert.Equal(TimeSpan.FromSeconds(5), transcript.Length);
				Assert.Equal(["hello world", "second line here"], transcript.Segments.Select(segment => segment.Text));
				// The stub gives every word one second, back to back: "hello world" spans 0–2 s
				// and "second line here" spans 2–5 s, so Length is 5 s and "here" starts at 4 s.
				Assert.Equal([TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5)], transcript.Segments.SelectMany(segment => new[] { segment.Start, segment.End }));
				Assert.Equal(["hello", "world"], transcript.Segments[0].Words!.Select(word => word.Text));
				Assert.Equal(["second", "line", "here"], transcript.Segments[1].Words!.Select(word => word.Text));
				Assert.Equal(TimeSpan.FromSeconds(4), transcript.Segments[1].Words![2].Start);
			}
			finally
			{
				// Runs even when an assertion fails; Master is disposed by its using.
				peers.Kill();
			}
		}
	}
}

// Stand-in for the remote peers of the master's API provider: an OpenAI-compatible transcription API
// (verbose_json), a word timestamper, and a plain file server for the "audio" in a folder.
// Speech recognition is out of reach here, so the "audio" is UTF-8 text, read by Speech.Recognize.
using Microsoft.Extensions.FileProviders;
using WhisperCli.RPC;

namespace WhisperCli.Peers
{
	public static class Speech
	{
		// each non-empty line is one spoken segment, each word lasts one second, back to back
		public static TranscriptSegment[] Recognize(string text)
		{
			var seconds					= 0;
			
			return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(line =>
			{
				var words				= line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(word => new TranscriptWord
				{
					Text				= word,
					Start				= TimeSpan.FromSeconds(seconds),
					End					= TimeSpan.FromSeconds(++seconds),
				}).ToArray();
				
				return new TranscriptSegment { Text = line, Start = words[0].Start, End = words[^1].End, Probability = 1, Words = words };
			}).ToArray();
		}
	}
	
	public static class Api
	{
		public static void Run(int port, string folder)
		{
			var builder					= WebApplication.CreateBuilder();
			builder.WebHost.UseUrls($"http://localhost:{port}");
			
			var app						= builder.Build();
			app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)), ServeUnknownFileTypes = true });
			
			app.MapPost("/v1/audio/transcriptions", async (HttpRequest request) =>
			{
				var form				= await request.ReadFormAsync();
				var segments			= Speech.Recognize(await Read(form.Files["file"]!));
				
				return Results.Json(new
				{
					task				= "transcribe",
					language			= form["language"].ToString(),
					duration			= segments.Length > 0 ? segments[^1].End.TotalSeconds : 0,
					text				= string.Join(" ", segments.Select(segment => segment.Text)),
					segments			= segments.Select((segment, id) => new { id, start = segment.Start.TotalSeconds, end = segment.End.TotalSeconds, text = segment.Text, no_speech_prob = 0.0 }),
				});
			});
			
			app.MapPost("/timestamper", async (HttpRequest request) =>
			{
				var form				= await request.ReadFormAsync();
				var text				= form["text"].ToString();
				
				return Results.Json(new
				{
					text,
					words				= Speech.Recognize(text).SelectMany(segment => segment.Words!).Select(word => new { word = word.Text, start = word.Start.TotalSeconds, end = word.End.TotalSeconds }),
				});
			});
			
			app.Run();
		}
		
		static async Task<string> Read(IFormFile file)
		{
			using var reader			= new StreamReader(file.OpenReadStream());
			return await reader.ReadToEndAsync();
		}
	}
}

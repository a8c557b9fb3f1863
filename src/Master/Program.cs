/*
 * Reads settings from the JSON file named by args[0] and starts one worker thread per provider in
 * it, plus one for each connection the RPC server reports over HTTP. It then reads URLs from
 * stdin, one per line, and queues each on the shared dispatcher. Each worker takes jobs through
 * WaitForWork, passing its name, speed and liveness check, and prints either the transcript as
 * JSON or "failed URL". The Unprinted counter under Lock lets Main stay alive after stdin ends
 * until every queued URL has been answered.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;

using ACL.UI.Web;
using WhisperCli.Master.Providers;
using WhisperCli.RPC;

namespace WhisperCli.Master
{
	public class MasterSettings
	{
		public int					Port			{ get; set; }
		public OpenAIConfig[]		Providers		{ get; set; } = [];
	}
	
	public static class Program
	{
		static readonly WorkDispatcher	Dispatcher		= new WorkDispatcher();
		static readonly object			Lock			= new object();
		/// <summary>
		/// Counts URLs queued but not yet printed; read and written only under Lock, with
		/// Monitor.Wait in Main and PulseAll in workers.
		/// </summary>
		static int						Unprinted;
		
		public static void Main(string[] args)
		{
			// The true argument sends trace output to stderr, so stdout carries only result lines.
			System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.ConsoleTraceListener(true));
			
			var settings				= JsonSerializer.Deserialize<MasterSettings>(File.ReadAllText(args[0]))!;
			var server					= new Server();
			server.OnConnection			= connection => StartWorker(connection.Name, connection.Info.Speed, () => !connection.Gone, connection.Transcribe);
			
			var http					= new HttpServer();
			http.Handlers[Server.CommandName]	= server.Handle;
			http.Start(settings.Port);
			
			var httpClient				= new HttpClient();
			
			foreach(var config in settings.Providers)
			{
				var transcriber			= new OpenAITranscriber(config, httpClient);
				// Provider info is fetched synchronously before its worker starts, so an exception
				// here ends Main.
				var provider			= new TranscriptionProvider { Info = transcriber.GetInfoAsync().GetAwaiter().GetResult(), Transcriber = transcriber };
				// API providers never leave, so their liveness check is constant.
				StartWorker(provider.Name, provider.Info.Speed, () => true, provider.Transcribe);
			}
			
			string? line;
			
			while((line = Console.ReadLine()?.Trim()) != null)
			{
				if(line != "")
				{
					lock(Lock)
					{
						// Raised before Enqueue so a worker that finishes first cannot drive the
						// count below zero.
						Unprinted++;
					}
					
					Dispatcher.Enqueue(new Transcript { Url = line });
				}
			}
			
			lock(Lock)
			{
				while(Unprinted > 0)
				{
					Monitor.Wait(Lock);
				}
			}
		}
		
		static void StartWorker(string name, decimal speed, Func<bool> isAlive, Func<Transcript, Task<bool>> transcribe)
		{
			new Thread(() =>
			{
				while(Dispatcher.WaitForWork(name, speed, isAlive) is Transcript transcript)
				{
					var done			= false;
					
					try
					{
						// A false result and an exception both end up as a "failed URL" line;
						// printing and decrementing share one lock so lines never interleave and
						// Main sees each decrement.
						done			= transcribe(transcript).GetAwaiter().GetResult();
					}
					catch(Exception exception)
					{
						System.Diagnostics.Trace.WriteLine($"{name} failed on {transcript}: {exception.Message}");
					}
					
					lock(Lock)
					{
						Console.WriteLine(done ? JsonSerializer.Serialize(transcript) : $"failed {transcript}");
						Unprinted--;
						Monitor.PulseAll(Lock);
					}
				}
			})
			{ IsBackground = true }.Start();
		}
	}
}

/*
 * Runs a Server behind the stub HttpServer in-process and connects a fake minion over raw TCP. The
 * minion sends a GET naming Server.CommandName, then speaks JSON-RPC on the same stream. The test
 * checks the reported connection, its listing, ping, a successful and a failing transcription, and
 * that disposing the minion's rpc marks the connection Gone and drops it from the list.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

using ACL.UI.Web;
using StreamJsonRpc;
using WhisperCli;
using WhisperCli.RPC;

namespace Master.Tests
{
	public class MinionTests
	{
		/// <summary>
		/// For "missing" it yields one Error chunk; for any other URL it yields two segments ending
		/// at 1 s and 3 s.
		/// </summary>
		class Minion : ITranscriber
		{
			public Task<TranscriberInfo> GetInfoAsync()
			{
				return Task.FromResult(new TranscriberInfo { Name = "minion", Speed = 3 });
			}
			
			public async IAsyncEnumerable<TranscriptChunk> TranscribeAsync(string url, [EnumeratorCancellation] CancellationToken token)
			{
				await Task.Yield();
				
				if(url == "missing")
				{
					yield return new TranscriptChunk { Code = TranscriptChunk.Codes.Error, Error = "not found" };
					yield break;
				}
				
				yield return new TranscriptChunk { Code = TranscriptChunk.Codes.Segment, Segment = new TranscriptSegment { Text = "one", End = TimeSpan.FromSeconds(1) } };
				yield return new TranscriptChunk { Code = TranscriptChunk.Codes.Segment, Segment = new TranscriptSegment { Text = "two three", Start = TimeSpan.FromSeconds(1), End = TimeSpan.FromSeconds(3) } };
			}
		}
		
		[Fact]
		public async Task MinionConnectsPingsTranscribesAndLeaves()
		{
			var port					= MasterProcessTests.FreePort();
			var server					= new Server();
			var connected				= new TaskCompletionSource<Connection>();
			// Completes the task with the first connection reported.
			server.OnConnection			= connected.SetResult;
			var http					= new HttpServer();
			http.Handlers[Server.CommandName]	= server.Handle;
			http.Start(port);
			
			using var client			= new TcpClient();
			await client.ConnectAsync(IPAddress.Loopback, port);
			var stream					= client.GetStream();
			// The blank line ends the header the stub server reads byte by byte; no body follows,
			// and the rest of the stream is the RPC channel.
			await stream.WriteAsync(Encoding.ASCII.GetBytes($"GET /{Server.CommandName} HTTP/1.1\r\n\r\n"));
			
			JsonRpc? minion				= null;
			ITranscriberMaster? master	= null;
			var running					= Connector.RunAsync(stream, rpc =>
			{
				minion					= rpc;
				rpc.AddLocalRpcTarget<ITranscriber>(new Minion(), null);
				master					= rpc.Attach<ITranscriberMaster>();
			},
			rpc => {});
			
			var connection				= await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
			Assert.Equal("minion", connection.Info.Name);
			Assert.Contains(connection, server.List);
			// The ping reply begins with the connection's name.
			Assert.StartsWith(connection.Name, await master!.PingAsync());
			
			var transcript				= new Transcript { Url = "audio" };
			Assert.True(await connection.Transcribe(transcript));
			Assert.Equal(["one", "two three"], transcript.Segments.Select(segment => segment.Text));
			// 3 s is the End of the last segment, "two three".
			Assert.Equal(TimeSpan.FromSeconds(3), transcript.Length);
			Assert.False(await connection.Transcribe(new Transcript { Url = "missing" }));
			
			minion!.Dispose();
			await running;
			
			// Removal can lag the disposal, so this polls up to 100 times, 100 ms apart.
			for(var i = 0; i < 100 && server.List.Contains(connection); i++)
			{
				await Task.Delay(100);
			}
			
			Assert.True(connection.Gone);
			Assert.DoesNotContain(connection, server.List);
		}
	}
}

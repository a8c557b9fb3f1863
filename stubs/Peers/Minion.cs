// Stand-in for a minion, a separate program that in real use runs the speech model on its own machine:
// it connects to the master as a real minion does and transcribes by the rule of Speech.Recognize.
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using WhisperCli.RPC;

namespace WhisperCli.Peers
{
	public class Minion : ITranscriber
	{
		readonly string					Name;
		readonly decimal				Speed;
		readonly HttpClient				Client			= new HttpClient();
		
		public Minion(string name, decimal speed)
		{
			Name						= name;
			Speed						= speed;
		}
		
		public Task<TranscriberInfo> GetInfoAsync()
		{
			return Task.FromResult(new TranscriberInfo { Name = Name, Speed = Speed });
		}
		
		public async IAsyncEnumerable<TranscriptChunk> TranscribeAsync(string url, [EnumeratorCancellation] CancellationToken token)
		{
			string? text				= null;
			string? error				= null;
			
			try
			{
				text					= await Client.GetStringAsync(url, token);
			}
			catch(Exception exception)
			{
				error					= exception.Message;
			}
			
			if(text == null)
			{
				yield return new TranscriptChunk { Code = TranscriptChunk.Codes.Error, Error = error };
				yield break;
			}
			
			foreach(var segment in Speech.Recognize(text))
			{
				yield return new TranscriptChunk { Code = TranscriptChunk.Codes.Segment, Segment = segment };
			}
		}
		
		public static async Task Run(string master, string name, decimal speed)
		{
			var hostAndPort				= master.Split(':');
			using var client			= new TcpClient(hostAndPort[0], int.Parse(hostAndPort[1]));
			var stream					= client.GetStream();
			await stream.WriteAsync(Encoding.ASCII.GetBytes($"GET /{Server.CommandName} HTTP/1.1\r\nHost: {master}\r\n\r\n"));
			
			ITranscriberMaster? proxy	= null;
			
			await Connector.RunAsync(stream, rpc =>
			{
				rpc.AddLocalRpcTarget<ITranscriber>(new Minion(name, speed), null);
				proxy					= rpc.Attach<ITranscriberMaster>();
			},
			rpc => Console.WriteLine(proxy!.PingAsync().GetAwaiter().GetResult()));
		}
	}
}

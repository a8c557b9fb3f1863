/*
 * Runs one JSON-RPC session over a stream: onCreate adds targets and proxies before listening
 * starts, onStarted runs after, and the task ends when the connection completes.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using StreamJsonRpc;

namespace WhisperCli.RPC
{
	public static class Connector
	{
		public static async Task RunAsync(Stream stream, Action<JsonRpc> onCreate, Action<JsonRpc> onStarted)
		{
			using var rpc				= new JsonRpc(stream);
			
			onCreate(rpc);
			rpc.StartListening();
			onStarted(rpc);
			
			await rpc.Completion;
		}
	}
}

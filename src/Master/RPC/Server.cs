/*
 * Takes the TCP client behind an incoming request, runs a JSON-RPC session on its stream, and
 * keeps an array of live connections, added once their info is known and removed when the session
 * ends.
 */
using System;
using System.IO;
using System.Linq;

using ACL.UI.Web;
using StreamJsonRpc;
using ACL.Net;

namespace WhisperCli.RPC
{
	public class Server
	{
		public const string				CommandName		= "_minionrpc";
		
		public static Server			Instance;
		public Action<Connection>		OnConnection;
		
		readonly object					Lock			= new object();
		public Connection[]				List			= [];
		
		public Server()
		{
			if(Instance != null)
			{
				throw new Exception("can only run one server!");
			}
			
			Instance						= this;
		}
		
		public bool Handle(HttpHandlerArgs args)
		{
			var request							= args.Request;
			var client							= ((TcpSocket)request.Socket).GetClient();
			System.Diagnostics.Trace.WriteLine($"incoming minion {request} nodelay:{client.NoDelay}");
			
			// Not awaited: the session runs on after Handle returns true.
			RunAsync(client.GetStream(), request.RemoteIP);
			
			return true;
		}
		
		async void RunAsync(Stream stream, string name)
		{
			System.Diagnostics.Trace.WriteLine("begin runasync "+name);
			// Stays null if the session fails before the first callback builds it, so the finally
			// block skips removal.
			Connection? connection		= null;
			
			try
			{
				await Connector.RunAsync(stream, rpc =>
				{
					System.Diagnostics.Trace.WriteLine("create connection in runasync "+name);
					connection                  = new Connection()
					{
						Name					= name,
						Transcriber				= rpc.Attach<ITranscriber>()
					};
					
					rpc.AddLocalRpcTarget<ITranscriberMaster>(connection, null);
				},
				
				rpc =>
				{
					System.Diagnostics.Trace.WriteLine("query connection info in runasync "+name);
					
					// Blocks this callback until the remote answers GetInfoAsync, so the
					// connection is listed only with Info filled.
					connection.Info				= connection.Transcriber.GetInfoAsync().GetAwaiter().GetResult();
					
					lock(Lock)
					{
						System.Diagnostics.Trace.WriteLine($"add transcriber {connection}");
						
						// Replaced with a new array, not changed in place, so a reader's old
						// reference stays a fixed snapshot.
						List					= [.. List, connection];
					}
					
					OnConnection(connection);
				});
			}
			catch(Exception exception)
			{
				System.Diagnostics.Trace.WriteLine(exception);
			}
			finally
			{
				if(connection is not null)
				{
					lock(Lock)
					{
						connection.Gone		= true;
						
						System.Diagnostics.Trace.WriteLine($"remove transcriber {connection}");
						
						List				= List.Where(e => e != connection).ToArray();
					}
				}
			}
		}
	}
}

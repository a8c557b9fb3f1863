// Stand-in for the maker's ACL library (ACL.UI.Web, ACL.Net), which no registry serves:
// only what the master calls, and a minimal HTTP listener that hands a request for /<command> to its handler.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ACL.Net
{
	public class TcpSocket
	{
		readonly TcpClient				Client;
		
		public TcpSocket(TcpClient client)
		{
			Client						= client;
		}
		
		public TcpClient GetClient()
		{
			return Client;
		}
	}
}

namespace ACL.UI.Web
{
	public class HttpRequest
	{
		public object					Socket			= null!;
		public string					RemoteIP		= "";
		public string					Path			= "";
		
		public override string ToString()
		{
			return $"{RemoteIP} {Path}";
		}
	}
	
	public class HttpHandlerArgs
	{
		public HttpRequest				Request			= null!;
	}
	
	public class HttpServer
	{
		public readonly Dictionary<string, Func<HttpHandlerArgs, bool>>	Handlers	= new();
		
		public void Start(int port)
		{
			var listener				= new TcpListener(IPAddress.Any, port);
			listener.Start();
			
			Task.Run(async () =>
			{
				while(true)
				{
					var client			= await listener.AcceptTcpClientAsync();
					_ = Task.Run(() => Serve(client));
				}
			});
		}
		
		void Serve(TcpClient client)
		{
			try
			{
				var stream				= client.GetStream();
				var head				= new StringBuilder();
				
				while(!head.ToString().EndsWith("\r\n\r\n"))
				{
					var b				= stream.ReadByte();
					
					if(b < 0)
					{
						client.Close();
						return;
					}
					
					head.Append((char)b);
				}
				
				var request				= new HttpRequest
				{
					Socket				= new ACL.Net.TcpSocket(client),
					RemoteIP			= ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString(),
					Path				= head.ToString().Split(' ')[1],
				};
				
				if(Handlers.TryGetValue(request.Path.TrimStart('/'), out var handler) && handler(new HttpHandlerArgs { Request = request }))
				{
					return;
				}
				
				stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
			}
			catch(Exception exception)
			{
				System.Diagnostics.Trace.WriteLine(exception);
			}
			
			client.Close();
		}
	}
}

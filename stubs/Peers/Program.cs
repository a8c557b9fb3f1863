// Stand-ins for the master's peers: "api PORT FOLDER" (Api.cs) or "minion MASTER_HOST:PORT NAME SPEED" (Minion.cs).
using System.Globalization;
using WhisperCli.Peers;

if(args[0] == "api")
{
	Api.Run(int.Parse(args[1]), args[2]);
}
else
{
	await Minion.Run(args[1], args[2], decimal.Parse(args[3], CultureInfo.InvariantCulture));
}

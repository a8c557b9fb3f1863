/*
 * Represents one connected remote transcriber on the master side: it answers the remote's pings
 * and drives transcription of a transcript over the remote ITranscriber, collecting streamed
 * segments.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WhisperCli.RPC
{
	public class Connection : ITranscriberMaster
	{
		public string				Name;
		public ITranscriber			Transcriber;
		public TranscriberInfo		Info;
		/// <summary>
		/// Set by Server when the connection ends.
		/// </summary>
		public bool					Gone;
		
		public override string ToString()
		{
			return $"{Name} {Info}";
		}
		
		/// <summary>
		/// Explicit interface implementation, so it is reachable only through ITranscriberMaster,
		/// the target the server registers for remote calls.
		/// </summary>
		Task<string> ITranscriberMaster.PingAsync()
		{
			System.Diagnostics.Trace.WriteLine("pong "+Name);
			return Task.FromResult($"{Name} {DateTime.UtcNow}");
		}
		
		public async Task<bool> Transcribe(Transcript transcript)
		{
			System.Diagnostics.Trace.WriteLine($"start transcribe on {transcript}");
			
			using var cancellationTokenSource		= new CancellationTokenSource();
			
			transcript.Start						= DateTimeOffset.UtcNow;
			// Reset so a rerun starts empty.
			transcript.Segments						= Array.Empty<TranscriptSegment>();
			
			await foreach(var chunk in Transcriber.TranscribeAsync(transcript.Url, cancellationTokenSource.Token))
			{
				switch(chunk.Code)
				{
					case TranscriptChunk.Codes.Segment :
					{
						var segment				= chunk.Segment!;
						
						System.Diagnostics.Trace.WriteLine($"{transcript} segment {segment.Start} {segment.End} {segment.Text}");
						
						transcript.Segments		= [.. transcript.Segments, segment];
						
						break;
					}
					
					case TranscriptChunk.Codes.Error :
					case TranscriptChunk.Codes.Unexpected :
					{
						// Leaves Stop unset and skips CalculateLength, keeping whatever segments
						// arrived before the failure.
						return false;
					}
				}
			}
			
			transcript.Stop							= DateTimeOffset.UtcNow;
			
			System.Diagnostics.Trace.WriteLine($"stop transcribe on {transcript} after {(transcript.Stop - transcript.Start).TotalSeconds:N1} s");
			
			transcript.CalculateLength();
			
			return true;
		}
	}
}

/*
 * Wraps one transcriber with its info and runs a transcript through it, streaming segments into
 * the transcript and stamping start and stop times. Returns false as soon as the stream reports a
 * failure.
 */
using System;

using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using WhisperCli.RPC;

namespace WhisperCli.Master
{
	public class TranscriptionProvider
	{
		public string				Name				=> Info?.Name;
		
		public TranscriberInfo		Info				{ get; init; }
		public ITranscriber			Transcriber			{ get; init; }
		
		public override string ToString()
		{
			return $"{Info}";
		}
		
		public async Task<bool> Transcribe(Transcript transcript)
		{
			System.Diagnostics.Trace.WriteLine($"start transcribe on {transcript} via {this}");
			
			using var cancellationTokenSource		= new CancellationTokenSource();
			
			transcript.Start						= DateTimeOffset.UtcNow;
			// Cleared first so a transcript run again does not keep segments from an earlier
			// attempt.
			transcript.Segments						= Array.Empty<TranscriptSegment>();
			
			await foreach(var chunk in Transcriber.TranscribeAsync(transcript.Url, cancellationTokenSource.Token))
			{
				switch(chunk.Code)
				{
					case TranscriptChunk.Codes.Segment :
					{
						var segment				= chunk.Segment!;
						
						System.Diagnostics.Trace.WriteLine($"{transcript} segment {segment.Start} {segment.End} {segment.Text}");
						
						// Replaces Segments with a new array holding the segment appended.
						transcript.Segments		= [..transcript.Segments, segment];
						
						break;
					}
					
					case TranscriptChunk.Codes.Error :
					case TranscriptChunk.Codes.Unexpected :
					{
						// Stop stays unset and CalculateLength is not called on this path; any
						// segments received so far remain.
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

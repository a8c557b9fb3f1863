/*
 * Types exchanged over JSON-RPC between master and minions: a transcriber reports its name and
 * speed and streams a transcription as chunks, each carrying either a segment or an error, and the
 * master answers a ping.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WhisperCli.RPC
{
	public interface ITranscriber
	{
		Task<TranscriberInfo> GetInfoAsync();
		IAsyncEnumerable<TranscriptChunk> TranscribeAsync(string url, CancellationToken token);
	}
	
	public interface ITranscriberMaster
	{
		Task<string> PingAsync();
	}
	
	public class TranscriberInfo
	{
		public string					Name			{ get; set; } = "";
		/// <summary>
		/// Passed on to WorkDispatcher.WaitForWork; in the dispatcher test a worker with speed 2 is
		/// picked ahead of one with speed 1.
		/// </summary>
		public decimal					Speed			{ get; set; }
		
		public override string ToString()
		{
			return $"{Name} {Speed}";
		}
	}
	
	public class TranscriptChunk
	{
		public enum Codes
		{
			Segment,
			Error,
			Unexpected,
		}
		
		/// <summary>
		/// Says which of Segment or Error a chunk fills.
		/// </summary>
		public Codes					Code			{ get; set; }
		public TranscriptSegment?		Segment			{ get; set; }
		public string?					Error			{ get; set; }
	}
	
	public class TranscriptSegment
	{
		public string?					Text			{ get; set; }
		public TimeSpan					Start			{ get; set; }
		public TimeSpan					End				{ get; set; }
		public double					Probability		{ get; set; }
		public TranscriptWord[]?		Words			{ get; set; }
	}
	
	public class TranscriptWord
	{
		public string?					Text			{ get; set; }
		public TimeSpan					Start			{ get; set; }
		public TimeSpan					End				{ get; set; }
	}
}

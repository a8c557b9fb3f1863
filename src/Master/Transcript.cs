/*
 * One job: the URL read from stdin plus the segments a transcriber fills in; Length is the end of
 * the last segment, or zero when there are none.
 */
using System;

using WhisperCli.RPC;

namespace WhisperCli
{
	public class Transcript
	{
		public string					Url				{ get; set; } = "";
		public DateTimeOffset			Start			{ get; set; }
		public DateTimeOffset			Stop			{ get; set; }
		public TimeSpan					Length			{ get; set; }
		public TranscriptSegment[]		Segments		{ get; set; } = [];
		
		public void CalculateLength()
		{
			Length							= Segments.Length > 0 ? Segments[^1].End : TimeSpan.Zero;
		}
		
		public override string ToString()
		{
			return Url;
		}
	}
}

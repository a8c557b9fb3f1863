/*
 * Describes the settings for an OpenAI-style transcription endpoint and an optional timestamper
 * service, and the shapes into which their JSON replies are read; none of these types holds logic
 * of its own.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using WhisperCli.Master;

namespace WhisperCli.Master.Providers
{
	public class OpenAIConfig
	{
		public string	Name				{ get; set; }
		public string	ApiUrl				{ get; set; }
		public string	ApiKey				{ get; set; }
		public string	Model				{ get; set; }
		public string	Language			{ get; set; }
		/// <summary>
		/// Defaults to 1.0 when not set.
		/// </summary>
		public decimal	Speed				{ get; set; } = 1.0m;
		
		/// <summary>
		/// A separate endpoint and key from the transcription ones above.
		/// </summary>
		public string	TimestamperUrl		{ get; set; }
		public string	TimestamperApiKey	{ get; set; }
	}
	
	internal class OpenAIResponse
	{
		public string					task					{ get; set; }
		public string					language				{ get; set; }
		public double					duration				{ get; set; }
		public string					text					{ get; set; }
		/// <summary>
		/// Only this property carries an explicit JSON name; the other members of these reply
		/// classes are named in lowercase to match their keys directly.
		/// </summary>
		[JsonPropertyName("segments")]
		public List<OpenAISegment>		Segments				{ get; set; }
	}
	
	internal class OpenAISegment
	{
		public int					id						{ get; set; }
		public double				seek					{ get; set; }
		public double				start					{ get; set; }
		public double				end						{ get; set; }
		public string				text					{ get; set; }
		public List<int>			tokens					{ get; set; }
		public double				temperature				{ get; set; }
		public double				avg_logprob				{ get; set; }
		public double				compression_ratio		{ get; set; }
		public double				no_speech_prob			{ get; set; }
	}
	
	internal class TimestamperResponse
	{
		public string				text					{ get; set; }
		public List<TimestamperWord> words					{ get; set; }
	}

	internal class TimestamperWord
	{
		public string				word					{ get; set; }
		public double				start					{ get; set; }
		public double				end						{ get; set; }
	}
}

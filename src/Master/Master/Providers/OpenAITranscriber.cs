/*
 * Fetches audio from a URL, buffers it in memory and posts it as multipart form data to a
 * configured transcription API asking for verbose_json, then yields one Segment chunk per returned
 * segment. When a timestamper URL is set and text came back, the same buffered audio and the text
 * go to that service for word timings, and each segment gets the words overlapping its time range.
 * Failures while fetching or transcribing become a single Error chunk; a timestamper failure is
 * only traced and segments are yielded without words.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

using WhisperCli.RPC;

namespace WhisperCli.Master.Providers
{
  public class OpenAITranscriber : ITranscriber
  {
    private readonly OpenAIConfig _Config;
    private readonly HttpClient _HttpClient;
    /// <summary>
    /// Created here and used only to download the source audio; both API calls go through the
    /// injected client.
    /// </summary>
    private readonly HttpClient _AudioClient;
    private readonly string _Name;

    public OpenAITranscriber(OpenAIConfig config, HttpClient httpClient)
    {
      _Config = config;
      _HttpClient = httpClient;
      _AudioClient = new HttpClient();
      // For example, model "whisper-1" gives the name "openai-whisper-1".
      _Name = "openai-" + config.Model;
    }

    public Task<TranscriberInfo> GetInfoAsync()
    {
      return Task.FromResult(new TranscriberInfo
      {
        Name = _Name,
        Speed = _Config.Speed,
      });
    }

    public async IAsyncEnumerable<TranscriptChunk> TranscribeAsync(string url, [EnumeratorCancellation] CancellationToken token)
    {
      // Results are kept in locals because C# forbids yield return inside a try block that has a
      // catch, so chunks are yielded only after the try finishes.
      string? error = null;
      OpenAIResponse? response = null;
      List<TimestamperWord>? words = null;

      try
      {
        using var audioResponse = await _AudioClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        audioResponse.EnsureSuccessStatusCode();
        using var audioStream = await audioResponse.Content.ReadAsStreamAsync(token);

        // The network stream is read once into memory so the same bytes can be rewound and
        // uploaded a second time to the timestamper.
        using var memStream = new MemoryStream();
        await audioStream.CopyToAsync(memStream, token);
        memStream.Position = 0;

        using var form = new MultipartFormDataContent();
        var streamContent = new StreamContent(memStream);
        streamContent.Headers.ContentType = new MediaTypeHeaderValue("audio/mp4");
        form.Add(streamContent, "file", "audio.mp4");

        if (!string.IsNullOrEmpty(_Config.Model))
          form.Add(new StringContent(_Config.Model), "model");

        if (!string.IsNullOrEmpty(_Config.Language))
          form.Add(new StringContent(_Config.Language), "language");

        form.Add(new StringContent("verbose_json"), "response_format");

        using var request = new HttpRequestMessage(HttpMethod.Post, _Config.ApiUrl)
        {
          Content = form,
        };

        if (!string.IsNullOrEmpty(_Config.ApiKey))
          request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _Config.ApiKey);

        using var apiResponse = await _HttpClient.SendAsync(request, token);
        // The body is read before the status check so a failing response's text ends up in the
        // error message.
        var body = await apiResponse.Content.ReadAsStringAsync(token);

        if (!apiResponse.IsSuccessStatusCode)
        {
          error = $"API returned {(int)apiResponse.StatusCode}: {body}";
        }
        else
        {
          response = System.Text.Json.JsonSerializer.Deserialize<OpenAIResponse>(body, _JsonOptions);

          // A body that deserializes to null counts the same as a missing segments list.
          if (response?.Segments == null)
          {
            error = "API response contains no segments";
          }
          // call timestamper for word-level alignment
          else if (!string.IsNullOrEmpty(_Config.TimestamperUrl) && !string.IsNullOrEmpty(response.text))
          {
            try
            {
              // The first upload read the stream to its end, so it is rewound before being sent
              // again.
              memStream.Position = 0;
              words = await CallTimestamper(memStream, response.text, token);

              Trace.WriteLine($"timestamper returned {words?.Count ?? 0} words");
            }
            catch (Exception ex)
            {
              Trace.WriteLine($"timestamper call failed, proceeding without word timestamps: {ex.Message}");
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Cancellation during download or upload also lands here and is reported as an Error chunk
        // rather than thrown.
        error = $"request failed: {ex.Message}";
      }

      if (error != null)
      {
        Trace.WriteLine($"openai transcribe error: {error}");
        yield return new TranscriptChunk
        {
          Code = TranscriptChunk.Codes.Error,
          Error = error,
        };
        yield break;
      }

      // Reaching here means no error was set, which happens only when response and its Segments
      // are non-null.
      foreach (var seg in response!.Segments!)
      {
        token.ThrowIfCancellationRequested();

        // find words that overlap this segment's time range
        TranscriptWord[]? segWords = null;
        if (words != null && words.Count > 0)
        {
          // A word belongs to every segment it strictly overlaps: a word from 4.8 to 5.3 seconds
          // goes into both a 0–5 and a 5–10 segment, while one ending exactly at 5.0 goes only
          // into the first.
          segWords = words
                     .Where(w => w.start < seg.end && w.end > seg.start)
                     .Select(w => new TranscriptWord
                     {
                       Text = w.word,
                       Start = TimeSpan.FromSeconds(w.start),
                       End = TimeSpan.FromSeconds(w.end),
                     })
                     .ToArray();
        }

        // Probability is the complement of the no-speech probability, so 0.1 becomes 0.9.
        yield return new TranscriptChunk
        {
          Code = TranscriptChunk.Codes.Segment,
          Segment = new TranscriptSegment
          {
            Text = seg.text?.Trim(),
            Start = TimeSpan.FromSeconds(seg.start),
            End = TimeSpan.FromSeconds(seg.end),
            Probability = 1 - seg.no_speech_prob,
            Words = segWords,
          },
        };
      }
    }

    /// <summary>
    /// Throws on a non-success status, which the caller catches; a body with no words yields an
    /// empty list.
    /// </summary>
    private async Task<List<TimestamperWord>> CallTimestamper(Stream audioStream, string text, CancellationToken token)
    {
      using var form = new MultipartFormDataContent();

      var file = new StreamContent(audioStream);
      file.Headers.ContentType = new MediaTypeHeaderValue("audio/mp4");
      form.Add(file, "file", "audio.mp4");
      form.Add(new StringContent(text), "text");

      using var request = new HttpRequestMessage(HttpMethod.Post, _Config.TimestamperUrl)
      {
        Content = form,
      };

      if (!string.IsNullOrEmpty(_Config.TimestamperApiKey))
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _Config.TimestamperApiKey);

      using var response = await _HttpClient.SendAsync(request, token);
      var body = await response.Content.ReadAsStringAsync(token);

      if (!response.IsSuccessStatusCode)
        throw new Exception($"timestamper returned {(int)response.StatusCode}: {body}");

      // Only the first 500 characters are traced, or the whole body if shorter.
      Trace.WriteLine($"timestamper response: {body[..Math.Min(500, body.Length)]}...");

      var result = System.Text.Json.JsonSerializer.Deserialize<TimestamperResponse>(body, _JsonOptions);
      return result?.words ?? new List<TimestamperWord>();
    }

    /// <summary>
    /// Case-insensitive matching lets JSON names map onto the response properties whatever their
    /// casing.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions _JsonOptions = new System.Text.Json.JsonSerializerOptions
    {
      PropertyNameCaseInsensitive = true,
    };
  }
}

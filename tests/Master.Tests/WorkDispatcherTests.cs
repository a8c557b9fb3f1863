/*
 * Checks that of two waiting workers the faster one gets the job, and that a waiting worker whose
 * liveness check turns false returns null while the job goes to the slower one.
 */
using WhisperCli;
using WhisperCli.Master;

namespace Master.Tests
{
	public class WorkDispatcherTests
	{
		[Fact]
		public async Task FastestIdleWorkerGetsWorkAndOneThatLeavesHoldsUpNoOne()
		{
			var dispatcher				= new WorkDispatcher();
			var fastAlive				= true;
			
			Task<Transcript?> Worker(decimal speed, Func<bool> isAlive)
			{
				var worker				= Task.Factory.StartNew(() => dispatcher.WaitForWork($"speed {speed}", speed, isAlive), TaskCreationOptions.LongRunning);
				// The sleep lets each worker reach WaitForWork before the test moves on.
				Thread.Sleep(300);
				return worker;
			}
			
			var slow					= Worker(1, () => true);
			var fast					= Worker(2, () => fastAlive);
			var first					= new Transcript { Url = "first" };
			dispatcher.Enqueue(first);
			
			Assert.Same(first, await fast.WaitAsync(TimeSpan.FromSeconds(5)));
			
			fast						= Worker(2, () => fastAlive);
			// Set only after the new fast worker is already waiting, so it must notice it has
			// left.
			fastAlive					= false;
			var second					= new Transcript { Url = "second" };
			dispatcher.Enqueue(second);
			
			Assert.Same(second, await slow.WaitAsync(TimeSpan.FromSeconds(5)));
			Assert.Null(await fast.WaitAsync(TimeSpan.FromSeconds(5)));
		}
	}
}

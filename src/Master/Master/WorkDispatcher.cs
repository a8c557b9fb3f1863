/*
 * Hands queued transcripts to waiting workers, always preferring the fastest idle one, with all
 * state guarded by one monitor lock.
 */
using System;
using System.Collections.Generic;

namespace WhisperCli.Master
{
	public class WorkDispatcher
	{
		public int PendingCount
		{
			get
			{
				lock(_Lock)
				{
					return _Pending.Count;
				}
			}
		}

		public void Enqueue(Transcript transcript)
		{
			lock(_Lock)
			{
				_Pending.Enqueue(transcript);
				System.Threading.Monitor.PulseAll(_Lock);
			}
		}

		public Transcript? WaitForWork(string workerName, decimal speed, Func<bool> isAlive)
		{
			var entry = new WorkerEntry { Name = workerName, Speed = speed };

			lock(_Lock)
			{
				_Idle.Add(entry);
				// Fastest first: with idle speeds 2.0 and 1.0 and one transcript queued, only the
				// 2.0 worker may take it.
				_Idle.Sort((a, b) => b.Speed.CompareTo(a.Speed));

				while(isAlive())
				{
					if(_Pending.Count > 0 && _Idle.Count > 0 && _Idle[0] == entry)
					{
						_Idle.RemoveAt(0);
						System.Threading.Monitor.PulseAll(_Lock);
						return _Pending.Dequeue();
					}

					// Releases the lock until some Enqueue or worker exit pulses; isAlive is
					// rechecked only after waking.
					System.Threading.Monitor.Wait(_Lock);
				}

				_Idle.Remove(entry);
				System.Threading.Monitor.PulseAll(_Lock);
				return null;
			}
		}

		readonly Queue<Transcript>     _Pending = new Queue<Transcript>();
		readonly List<WorkerEntry>     _Idle    = new List<WorkerEntry>();
		readonly object                _Lock    = new object();

		class WorkerEntry
		{
			public string  Name;
			public decimal Speed;
		}
	}
}

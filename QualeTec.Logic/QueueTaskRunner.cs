/*
 * Runs queued actions one at a time on a single background thread. EnqueueTask adds a task under a
 * lock and signals an auto-reset event. The worker loop dequeues under the same lock, runs the
 * action outside it, and waits on the event when the queue is empty. A null task marks the end:
 * Stop enqueues one and joins the thread, so Start must be called before Stop or Dispose.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Pribedex.Core;

namespace QualeTec.Logic
{
	public class QueueTaskRunner : IDisposable
	{
		public class Task : IEquatable<Task>
		{
			private Action taskAction;
			private string taskName;

			public Task(string name, Action action)
			{
				taskName = name;
				taskAction = action;
			}

			public Action TaskAction
			{
				get
				{
					return taskAction;
				}
			}

			public string TaskName
			{
				get
				{
					return taskName;
				}
			}

			/// <summary>
			/// Tasks compare by name only, so HasTaskEnqueued finds any queued task with the same
			/// name whatever its action.
			/// </summary>
			public bool Equals(Task other)
			{
				return taskName == other.taskName;
			}
		}

		private readonly object queueLock = new object();
		private bool runnerIsShuttingDown;
		private Queue<Task> tasks = new Queue<Task>();

		private Thread worker;
		private EventWaitHandle waitHandle = new AutoResetEvent(false);

		public void Dispose()
		{
			Stop();
			waitHandle.Close();
		}

		public void EnqueueTask(Task serviceTask)
		{
			lock (queueLock)
			{
				tasks.Enqueue(serviceTask);
			}
			waitHandle.Set();
		}

		public bool HasTaskEnqueued(Task serviceTask)
		{
			lock (queueLock)
			{
				return tasks.Contains(serviceTask);
			}
		}

		public void Start()
		{
			worker = new Thread(StartRunner);
			worker.Start();
		}

		public void Stop()
		{
			EnqueueTask(null);
			worker.Join();
			runnerIsShuttingDown = true;
		}

		private void StartRunner()
		{
			while (!runnerIsShuttingDown)
			{
				Action runAction = null;
				lock (queueLock)
				{
					if (tasks.Count > 0)
					{
						var nextRun = tasks.Dequeue();
						// Check if this is a run aborter.
						if (nextRun == null)
							break;  // Stop the execution of the serviceTask handler.

						runAction = nextRun.TaskAction;
					}
				}
				// Running the action outside the lock lets callers keep enqueuing while a long
				// action executes.
				if (runAction != null)
					runAction();
				else
					waitHandle.WaitOne();
			}
		}
	}
}

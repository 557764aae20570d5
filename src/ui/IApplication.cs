/*
 * Records the creating thread as the UI thread and becomes the current app, replacing any earlier
 * one. Other threads hand work to the UI thread through a queue guarded by a lock. RunOnUiThread
 * runs the work at once on the UI thread; otherwise it queues a wrapper that stores the result and
 * sets an event. Update drains the queue one action at a time and releases the lock while each
 * action runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace bririlin.unity.ui {
	/// <summary>
	/// 実行中のアプリケーション。ホストがメインスレッドで作成し、そのスレッドがUIスレッドになる。
	/// ホストは毎フレームUpdateを呼び、他スレッドから頼まれた処理を実行する
	/// </summary>
	public class IApplication {
		private static IApplication currentApp_;
		private Thread uiThread_;
		private Queue<Action> queue_ = new Queue<Action> ();

		public IApplication () {
			uiThread_ = Thread.CurrentThread;
			currentApp_ = this;
		}

		public static IApplication GetCurrentApp () {
			return currentApp_;
		}

		public bool CheckUiThread () {
			return Thread.CurrentThread == uiThread_;
		}

		public void RunOnUiThread (Action action, bool wait) {
			RunOnUiThread (() => {
				action ();
				return null;
			}, wait);
		}

		// UIスレッドなら即実行、他スレッドならキューに積む。waitなら実行を待って結果を返す
		public object RunOnUiThread (Func<object> func, bool wait) {
			if (CheckUiThread ()) {
				return func ();
			}
			object result = null;
			var done = new ManualResetEventSlim ();
			lock (queue_) {
				queue_.Enqueue (() => {
					try {
						result = func ();
					} finally {
						done.Set ();
					}
				});
			}
			if (wait) {
				done.Wait ();
			}
			// Without wait, this returns before the action runs, so the result is null.
			return result;
		}

		// 毎フレーム、UIスレッドから呼ぶ
		public void Update () {
			while (true) {
				Action action;
				lock (queue_) {
					if (queue_.Count == 0) {
						return;
					}
					action = queue_.Dequeue ();
				}
				action ();
			}
		}
	}
}
